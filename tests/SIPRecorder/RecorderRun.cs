using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SIP_Recorder;
using Tests.VRL;
using VRL;
using Xunit;

namespace Tests.SIPRecorder {
    /// <summary>
    /// A recorder started the way 005 starts it (Core.SetUpRecorder): its settings, new
    /// Recorder(settings, settings.pbx), the MNT mirror when set, RunRecorder; capturing on lo,
    /// with its records database in a folder of its own. Every call event and message is kept.
    /// </summary>
    sealed class RecorderRun : IDisposable {
        /// <summary>Where the recorder looks for ipphones.bns, trunks.bns and settings.xml.</summary>
        public static string Beside(string name) => AppDomain.CurrentDomain.BaseDirectory + name;

        public readonly string dir = TestSupport.NewFolder();
        public readonly RecSettings settings;
        public readonly Recorder recorder;
        public readonly Loopback net = new Loopback();
        public readonly ConcurrentQueue<(SipStates state, int chan, string audioFile, int dir, long records)> calls =
            new ConcurrentQueue<(SipStates, int, string, int, long)>();
        public readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();

        public RecorderRun(Action<RecSettings> configure = null) {
            VoipRecLib.sipConnections.Clear();
            VoipRecLib.mgcpConnections.Clear();
            VoipRecLib.endPointStates.Clear();
            VoipRecLib.mgcpPhonesNumbers.Clear();
            settings = new RecSettings { sip = true, mgcp = true, audioformat = "wav", sip_channels_qty = 8, usePBX = true, PBX_IP = "127.0.0.1",
                nicIndex = VrlCapture.LoopbackIndex(), errorLogFile = Path.Combine(dir, "errors.txt") };
            File.Copy(settings.records_path, Path.Combine(dir, "records.db"));
            settings.records_path = Path.Combine(dir, "records.db");
            configure?.Invoke(settings);
            Recorder.EvtNewCallDetails += OnCall;
            Recorder.ErrorEvent += OnMessage;
            MNTasMirror.EvtLogMess += OnMessage;
            settings.demo = false;
            recorder = new Recorder(settings, settings.pbx);
            if (recorder.mnt_mirror != null) recorder.mnt_mirror.RunTelnet();
            recorder.RunRecorder();
            Assert.True(recorder.Started, string.Join("\n", messages));
            Thread.Sleep(300);
        }

        void OnCall(SipStates state, int chan, string protocol, string callerIP, string callerID, string calleeIP, string calleeID,
            string uniqueID, string audioFile, string s64, int callDir, string dtmf, long records, DateTime connectTime) =>
            calls.Enqueue((state, chan, audioFile, callDir, records));

        void OnMessage(string text) => messages.Enqueue(text);

        public List<SipStates> States => calls.Select(c => c.state).ToList();

        /// <summary>Waits until count events of the state have come (5 s at most) and returns them.</summary>
        public List<(SipStates state, int chan, string audioFile, int dir, long records)> Wait(SipStates state, int count = 1) {
            var sw = Stopwatch.StartNew();
            while (States.Count(s => s == state) < count && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            Assert.True(States.Count(s => s == state) >= count, state + " not among " + string.Join(",", States) + "\n" + string.Join("\n", messages));
            return calls.Where(c => c.state == state).ToList();
        }

        /// <summary>The rows of the records table, each as column name -> value.</summary>
        public List<Dictionary<string, object>> Rows() {
            var rows = new List<Dictionary<string, object>>();
            using (var c = new SQLiteConnection("Data Source=" + settings.records_path + ";Version=3;Password="))
            using (var cmd = new SQLiteCommand("SELECT * FROM records ORDER BY TIME", c)) {
                c.Open();
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add(Enumerable.Range(0, r.FieldCount).ToDictionary(r.GetName, i => r.IsDBNull(i) ? null : r.GetValue(i)));
            }
            return rows;
        }

        const string Alice = "\"Alice\" <sip:101@127.0.0.1>;tag=a1";

        /// <summary>INVITE from the phone on 5062 to the PBX on 5060, the PBX's 200 and the ACK; media on rtp and rtp + 2.</summary>
        public void SipConnect(string callId, string requestUri = "sip:201@127.0.0.1", string from = Alice, string to = "<sip:201@127.0.0.1>", int rtp = 41000) {
            net.Send(5062, 5060, Loopback.Sip($"INVITE {requestUri} SIP/2.0", callId, from, to, "1 INVITE", Loopback.Sdp(rtp)));
            net.Send(5060, 5062, Loopback.Sip("SIP/2.0 200 OK", callId, from, to + ";tag=b1", "1 INVITE", Loopback.Sdp(rtp + 2)));
            net.Send(5062, 5060, Loopback.Sip($"ACK {requestUri} SIP/2.0", callId, from, to + ";tag=b1", "1 ACK"));
        }

        /// <summary>
        /// A SIP call from 101 to 201: packets RTP packets of speech from the caller, 50 of silence back,
        /// then the BYE. Returns its audio file once its row is written.
        /// </summary>
        public string SipCall(int packets = 50) {
            SipConnect("c1@127.0.0.1");
            Wait(SipStates.OnCallConnected);
            net.SendRtp(41000, 41002, 0, 0x80, packets, 7);
            net.SendRtp(41002, 41000, 0, 0xFF, 50, 8);
            Thread.Sleep(200);
            SipHangup("c1@127.0.0.1");
            return Wait(SipStates.DatabaseRecordComplete)[0].audioFile;
        }

        public void SipHangup(string callId, string requestUri = "sip:201@127.0.0.1", string from = Alice, string to = "<sip:201@127.0.0.1>") =>
            net.Send(5062, 5060, Loopback.Sip($"BYE {requestUri} SIP/2.0", callId, from, to + ";tag=b1", "2 BYE"));

        /// <summary>Phone 00aabbccdd01 (extension 101 in ipphones.bns) dials 201 and is connected (media on 40000 and 40002).</summary>
        public void MgcpConnect() => net.MgcpConnect(1, 40000, 1000, () => Wait(SipStates.OnCallOffered));

        public void MgcpHangup() => net.MgcpHangup(1, 1100);

        public void Dispose() {
            Recorder.EvtNewCallDetails -= OnCall;
            Recorder.ErrorEvent -= OnMessage;
            MNTasMirror.EvtLogMess -= OnMessage;
            recorder.Close();
            net.Dispose();
            foreach (string name in new[] { "ipphones.bns", "trunks.bns", "settings.xml" }) File.Delete(Beside(name));
        }
    }
}
