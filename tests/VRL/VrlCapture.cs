using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PacketDotNet;
using VRL;
using Xunit;

namespace Tests.VRL {
    /// <summary>
    /// A VoipRecLib capturing on the loopback interface (root, inside the test namespace), hooked
    /// the way the recorder (006 Recorder.Start) hooks it: a channel array of the licensed size,
    /// every event recorded, the host's answers to the file-name and start-record questions.
    /// Datagrams go to 127.0.0.1 from sockets bound to the ports the calls use.
    /// </summary>
    sealed class VrlCapture : IDisposable {
        public readonly string dir = TestSupport.NewFolder();
        public readonly VoipRecLib vrl;
        public readonly ConcurrentQueue<(string name, object[] args)> events = new ConcurrentQueue<(string, object[])>();
        public readonly Loopback net = new Loopback();
        int files;

        public VrlCapture() {
            // These collections are static and shared by every capture, so each one starts empty.
            VoipRecLib.sipConnections.Clear();
            VoipRecLib.mgcpConnections.Clear();
            VoipRecLib.endPointStates.Clear();
            VoipRecLib.mgcpPhonesNumbers.Clear();
            vrl = new VoipRecLib(Path.Combine(dir, "errors.txt"), 0);
            vrl.SetAudioRootFolder(dir);
            vrl.SetProtocol("SIP|MGCP ");
            // The static channel array needs the licensed channel count, which is known only once
            // the VoipRecLib exists.
            VoipRecLib.connectionsArray = new ConnectionsIndexesArray(vrl.licensedChnQty);
            // Handlers are attached before capture starts, so no early event is missed.
            Hook(true);
            Assert.True(vrl.InitCapture(LoopbackIndex()));
            vrl.StartCapture();
            // The pause gives the capture 300 ms to start before a test sends datagrams.
            Thread.Sleep(300);
        }

        public static int LoopbackIndex() {
            for (int i = 0; i < VoipRecLib.GetNICCount(); i++)
                if (VoipRecLib.GetNICName(i) == "lo") return i;
            throw new InvalidOperationException("no lo interface");
        }

        void Hook(bool on) {
            if (on) hooked = new Delegate[] {
                new cbCallOffered((ch, p, cip, cid, eip, eid, t, u, a, dir, conn, com) => Add("CallOffered", ch, p, cip, cid, eip, eid, t, u, a, dir, conn, com)),
                new cbCallConnected((ch, p, cip, cid, eip, eid, t, ct, u, a, dir) => Add("CallConnected", ch, p, cip, cid, eip, eid, t, ct, u, a, dir)),
                new cbMGCPCallModified((ch, p, cip, cid, eip, eid, t, mt, u, a, dir) => Add("CallModified", ch, p, cip, cid, eip, eid, t, mt, u, a, dir)),
                new cbCallInProgress((ch, p, cip, cid, eip, eid, t, ct, u, a, dir) => Add("CallInProgress", ch, p, a)),
                new cbCallIdle((ch, p, cip, cid, eip, eid, t, ct, et, u, a, n, r, dir, dtmf) => Add("CallIdle", ch, p, cip, cid, eip, eid, t, ct, et, u, a, n, r, dir, dtmf)),
                new cbCallDTMF((ch, p, key, str) => Add("DTMF", ch, p, key, str)),
                // Both with the thread that raised them.
                new cbCallRecordCompleted((o, ch, p, total) => Add("RecordCompleted", o, ch, p, total, Thread.CurrentThread)),
                new cbRecording(ch => { object answer = "channel copy " + ch; Add("StartRecord", ch, answer, Thread.CurrentThread); return answer; }),
                new cbRtpPacketReceived((ch, p, u, d, udp) => Add("AudioBuffer", ch, p, u, d, udp.PayloadData.Length)),
                new cbGetWavFileName((ch, p, u, cid, eid) => "call" + Interlocked.Increment(ref files)),
                new cbArrayItemCleared(() => Add("ArrayItemCleared")),
                new global::VRL.UsedConnectionsQty((sip, mgcp) => Add("UsedConnectionsQty", sip, mgcp)),
                new LcdpParamRecived((param, dev) => Add("Lcdp", param, dev)),
            };
            // Each handler goes to the first static event with its exact delegate type, so the
            // target is null. Removal needs the same instances, so they are kept in hooked.
            foreach (var h in hooked) {
                var ev = typeof(VoipRecLib).GetEvents().First(e => e.EventHandlerType == h.GetType());
                if (on) ev.AddEventHandler(null, h); else ev.RemoveEventHandler(null, h);
            }
        }
        Delegate[] hooked;

        /// <summary>
        /// Events are raised on capture threads, so a concurrent queue holds them.
        /// </summary>
        void Add(string name, params object[] args) => events.Enqueue((name, args));

        public List<object[]> All(string name) => events.Where(e => e.name == name).Select(e => e.args).ToList();

        /// <summary>Waits until count events of that name have come, and returns them.</summary>
        public List<object[]> Wait(string name, int count = 1, int ms = 5000) {
            var sw = Stopwatch.StartNew();
            while (All(name).Count < count && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            var list = All(name);
            Assert.True(list.Count >= count, $"{name}: {list.Count} of {count}; had " + string.Join(",", events.Select(e => e.name)));
            return list;
        }

        /// <summary>The 16-bit samples of a WAV file in the audio folder.</summary>
        public short[] Samples(string wav) {
            byte[] bytes = File.ReadAllBytes(Path.Combine(dir, wav));
            // This assumes a 44-byte header. A 1044-byte file gives 500 samples, and an odd final
            // byte is dropped.
            var samples = new short[(bytes.Length - 44) / 2];
            Buffer.BlockCopy(bytes, 44, samples, 0, samples.Length * 2);
            return samples;
        }

        public void Dispose() {
            // Capture stops before the handlers are removed, so no callback arrives while they are
            // being detached.
            vrl.FreeCapture();
            Hook(false);
            net.Dispose();
            VoipRecLib.listenedChannelsList.Clear();
        }
    }
}
