using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BradaTro.Call;
using NAudio.Wave;
using SIP_Recorder;
using VRL;
using Xunit;

namespace Tests.SIPRecorder {
    /// <summary>What a finished SIP call leaves behind: its audio format, the party data of its row, a switchboard's data.</summary>
    public class CallDataTests {
        /// <summary>
        /// Each format is converted after the call ends, and the result must replace the .wav
        /// content rather than sit beside it.
        /// </summary>
        [Theory]
        [InlineData("mp3")]
        [InlineData("gsm")]
        public void TheFinishedWavIsConvertedUnderItsOwnName(string format) {
            // The conversion event is static and process-wide, so the handler is removed in
            // finally to keep it from counting in other runs.
            int converted = 0;
            AudioConverted onConverted = chan => Interlocked.Increment(ref converted);
            AudioConvertion.AudioConvertedEvent += onConverted;
            try {
                using (var run = new RecorderRun(s => s.audioformat = format)) {
                    string file = run.SipCall(100);
                    // Polls for up to 100 × 50 ms = 5 s. If conversion never signals, the asserts
                    // below still run and fail on the file contents.
                    for (int i = 0; i < 100 && converted == 0; i++) Thread.Sleep(50);
                    Assert.Single(run.Rows());
                    // The converted audio is written back under the .wav name, so no file with the
                    // format's own extension may remain.
                    Assert.False(File.Exists(file + "." + format));
                    byte[] bytes = File.ReadAllBytes(file + ".wav");
                    if (format == "mp3") {
                        // MPEG audio frames (8 kHz: MPEG 2.5 layer III) instead of a RIFF header.
                        Assert.Equal(0xFF, bytes[0]);
                        // Masking with 0xFE drops the protection bit, so both 0xE2 and 0xE3 pass.
                        Assert.Equal(0xE2, bytes[1] & 0xFE);
                    } else
                        using (var gsm = new WaveFileReader(file + ".wav")) {
                            Assert.Equal(WaveFormatEncoding.Gsm610, gsm.WaveFormat.Encoding);
                            // A range rather than an exact length, since the recorded span depends
                            // on call timing.
                            Assert.InRange(gsm.TotalTime.TotalSeconds, 1.5, 3);
                        }
                }
            } finally { AudioConvertion.AudioConvertedEvent -= onConverted; }
        }

        [Fact]
        public void DirectionPartiesAndTrunkFollowTheExtensionsAndTrunksBns() {
            // Each line is "trunk;number". 555 maps to trunk 8 and 201 to trunk 7, which rows 2
            // and 3 expect.
            File.WriteAllText(RecorderRun.Beside("trunks.bns"), "7;201\n8;555\n");
            using (var run = new RecorderRun(s => s.sipExts = "101\r\n201")) {
                // To the PBX from a listed extension: outgoing. To another host: outgoing.
                // To the PBX with no listed party: incoming to the requested user, trunk by trunks.bns.
                // To the PBX with only the To user listed: incoming to it, from the From user.
                run.SipConnect("c1@127.0.0.1", "sip:555@127.0.0.1", to: "<sip:555@127.0.0.1>", rtp: 41000);
                // Waiting for the n-th connect keeps each INVITE handled before the next one is
                // sent.
                run.Wait(SipStates.OnCallConnected, 1);
                // Every call uses its own RTP port.
                run.SipConnect("c2@127.0.0.1", "sip:301@127.0.0.9", "<sip:102@127.0.0.1>;tag=x", "<sip:301@127.0.0.9>", 41010);
                run.Wait(SipStates.OnCallConnected, 2);
                run.SipConnect("c3@127.0.0.1", "sip:555@127.0.0.1", "<sip:5550000@127.0.0.1>;tag=y", "<sip:555@127.0.0.1>", 41020);
                run.Wait(SipStates.OnCallConnected, 3);
                run.SipConnect("c4@127.0.0.1", "sip:9999@127.0.0.1", "<sip:5550001@127.0.0.1>;tag=z", "\"Bob\" <sip:201@127.0.0.1>", 41030);
                run.Wait(SipStates.OnCallConnected, 4);
                // Each hangup repeats its call's From and To so it matches the connected dialog.
                run.SipHangup("c1@127.0.0.1", "sip:555@127.0.0.1", to: "<sip:555@127.0.0.1>");
                run.SipHangup("c2@127.0.0.1", "sip:301@127.0.0.9", "<sip:102@127.0.0.1>;tag=x", "<sip:301@127.0.0.9>");
                run.SipHangup("c3@127.0.0.1", "sip:555@127.0.0.1", "<sip:5550000@127.0.0.1>;tag=y", "<sip:555@127.0.0.1>");
                run.SipHangup("c4@127.0.0.1", "sip:9999@127.0.0.1", "<sip:5550001@127.0.0.1>;tag=z", "\"Bob\" <sip:201@127.0.0.1>");
                run.Wait(SipStates.DatabaseRecordComplete, 4);
                string[] columns = { "DIRECTION", "EXT", "CALLER_ID", "DIALED_NUMBER", "TRUNK" };
                // Ordering by ID lines rows up with c1..c4. Outgoing rows fill DIALED_NUMBER,
                // incoming rows fill CALLER_ID and TRUNK.
                var rows = run.Rows().OrderBy(r => r["ID"]).Select(r => columns.Select(c => r[c]).ToArray()).ToList();
                Assert.Equal(new object[] { 1L, "101<Alice>", "", "555", null }, rows[0]);
                Assert.Equal(new object[] { 1L, "102", "", "301", null }, rows[1]);
                // Neither 5550000 nor 555 is a listed extension, so EXT is the requested user 555,
                // and its trunk is 8.
                Assert.Equal(new object[] { 2L, "555", "5550000", "", 8L }, rows[2]);
                // Only the To user 201 is listed, so it wins over the requested 9999. Its display
                // name is appended as "201<Bob>", and its trunk is 7.
                Assert.Equal(new object[] { 2L, "201<Bob>", "5550001", "", 7L }, rows[3]);
            }
        }

        [Fact]
        public void BehindNatACallToThePbxIsIncomingAndKeepsItsOwnConversationStart() {
            using (var run = new RecorderRun(s => { s.useNAT = true; s.natSubstituitionIP = "127.0.0.9"; })) {
                run.SipConnect("c1@127.0.0.1");
                run.Wait(SipStates.OnCallConnected);
                // An event on another channel a while later leaves the first call's start alone.
                Thread.Sleep(1500);
                run.SipConnect("c2@127.0.0.1", rtp: 41010);
                run.Wait(SipStates.OnCallConnected, 2);
                run.SipHangup("c1@127.0.0.1");
                run.SipHangup("c2@127.0.0.1");
                run.Wait(SipStates.DatabaseRecordComplete, 2);
                var rows = run.Rows().OrderBy(r => r["ID"]).ToList();
                Assert.All(rows, r => Assert.Equal(new object[] { 2L, "201", "101" }, new[] { "DIRECTION", "EXT", "CALLER_ID" }.Select(c => r[c])));
                Assert.InRange(Convert.ToInt32(rows[0]["CONVERSATION_START"]), 0, 1000);
            }
        }

        [Fact]
        public void ALocalMgcpCallIsCancelledOnTheReplyToItsUpdate() {
            // Maps extension 101 to the endpoint name used in the MDCX below.
            File.WriteAllText(RecorderRun.Beside("ipphones.bns"), "101;00aabbccdd01\n");
            using (var run = new RecorderRun()) {
                run.MgcpConnect();
                run.Wait(SipStates.OnCallConnected);
                // MDCX from the call agent port 2727 to the gateway port 2427, moving the media to
                // 40004, which raises CallUpdated.
                run.net.Send(2727, 2427, "MDCX 1100 d1@00aabbccdd01 MGCP 1.0\nC: A3C47F21\nI: FDE234C1\nM: sendrecv\n\n" + Loopback.Sdp(40004));
                run.Wait(SipStates.CallUpdated);
                MgcpConnection con = VoipRecLib.mgcpConnections.Values.Single();
                // The connect ticks are the update time, not the connect time. Passing true
                // disables local calls, so OUT_LOCAL cancels the call.
                run.recorder.SynchronizeCallWithBralerio(new RecitSynchroData { Protocol = "MGCP", CallDirection = "OUT_LOCAL", RecitUniqueID = con.connectionID,
                    RecitConnectTimeTisks = con.ModifiedTime.Ticks }, true, SipStates.CallUpdated.ToString());
                Assert.True(con.CanceledByCallSynchro);
                run.MgcpHangup();
            }
        }

        [Fact]
        public void SwitchboardDataFillsTheChannelAndALocalCallIsCancelled() {
            // The event is static, so it is unhooked in finally.
            var synchronized = new List<(long, string, string)>();
            CallSynchronized onSync = (parent, audio, id) => synchronized.Add((parent, audio, id));
            Recorder.EventCallSynchronized += onSync;
            try {
                using (var run = new RecorderRun()) {
                    run.SipConnect("c1@127.0.0.1");
                    string audio = run.Wait(SipStates.OnCallConnected)[0].audioFile;
                    run.recorder.SynchronizeCallWithBralerio(new RecitSynchroData { Protocol = "SIP", CallDirection = "INC", RecitUniqueID = "c1@127.0.0.1",
                        RecitConnectTimeTisks = VoipRecLib.sipConnections["c1@127.0.0.1"].ConnectTime.Ticks, ParentCallNr = 77,
                        AnsweringDevice = "301", CallingDevice = "5551234", AssosiatedCallingDevice = "CO line group 12" }, false, "OnCallConnected");
                    // Asserted straight after the call, so the event must be raised synchronously
                    // with the parent call number, audio file and call ID.
                    Assert.Equal(new[] { (77L, audio, "c1@127.0.0.1") }, synchronized);
                    run.net.SendRtp(41000, 41002, 0, 0x80, 50, 7);
                    Thread.Sleep(200);
                    run.SipHangup("c1@127.0.0.1");
                    run.Wait(SipStates.DatabaseRecordComplete);

                    // With local calls disabled, the switchboard's LOCAL call is cancelled: no file, no row.
                    run.SipConnect("c2@127.0.0.1", rtp: 41010);
                    run.Wait(SipStates.OnCallConnected, 2);
                    run.recorder.SynchronizeCallWithBralerio(new RecitSynchroData { Protocol = "SIP", CallDirection = "OUT_LOCAL", RecitUniqueID = "c2@127.0.0.1",
                        RecitConnectTimeTisks = VoipRecLib.sipConnections["c2@127.0.0.1"].ConnectTime.Ticks }, true, "OnCallConnected");
                    Assert.True(VoipRecLib.sipConnections["c2@127.0.0.1"].CanceledByCallSynchro);
                    run.SipHangup("c2@127.0.0.1");
                    // Polls up to 5 s for the cancelled call to leave sipConnections, then gives
                    // the row writer 200 ms more.
                    for (int i = 0; i < 100 && VoipRecLib.sipConnections.ContainsKey("c2@127.0.0.1"); i++) Thread.Sleep(50);
                    Thread.Sleep(200);

                    var row = Assert.Single(run.Rows());
                    // EXT comes from AnsweringDevice and CALLER_ID from CallingDevice. TRUNK 12 is
                    // the trailing number of "CO line group 12", and PARENT_CALL is ParentCallNr.
                    Assert.Equal(new object[] { 2L, "301", "5551234", 12L, 77L, "CCC Data Used" },
                        new[] { "DIRECTION", "EXT", "CALLER_ID", "TRUNK", "PARENT_CALL", "PORT_LABEL" }.Select(c => row[c]));
                    // The cancelled call never starts recording, so only c1 does.
                    Assert.Single(run.Wait(SipStates.StartRecord));
                }
            } finally { Recorder.EventCallSynchronized -= onSync; }
        }
    }
}
