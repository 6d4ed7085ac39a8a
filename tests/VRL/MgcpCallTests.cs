using System;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using VRL;
using Xunit;

namespace Tests.VRL {
    /// <summary>MGCP calls captured on lo: phone 00aabbccdd0N (extension 10N) on 2427, call agent on 2727.</summary>
    public class MgcpCallTests : IDisposable {
        readonly VrlCapture cap = new VrlCapture();

        public void Dispose() => cap.Dispose();

        static string Ep(int n) => "d1@00aabbccdd0" + n;

        /// <summary>Phone n (extension 10n) dials 201 and is connected: media on rtpBase (far end) and rtpBase + 2 (phone).</summary>
        void Connect(int n, int rtpBase, int tid) {
            cap.vrl.SetMgcpPhonesReference("00aabbccdd0" + n, "10" + n);
            cap.net.MgcpConnect(n, rtpBase, tid, () => cap.Wait("CallOffered", n));
            cap.Wait("CallConnected", n);
        }

        void Hangup(int n, int tid) => cap.net.MgcpHangup(n, tid);

        [Fact]
        public void AnMgcpCallIsTrackedRecordedAndReported() {
            DateTime before = DateTime.Now;
            Connect(1, 40000, 1000);
            cap.vrl.SetChannelForListening(0);
            // PCMU 0xFF is silence: the far end speaks, the phone is silent.
            cap.net.SendRtp(40000, 40002, 0, 0x80, 50, 111);
            cap.net.SendRtp(40002, 40000, 0, 0xFF, 50, 222);
            // The MDCX moves the far end to 40004: what it sends from there is still direction 0.
            cap.net.Send(2727, 2427, $"MDCX 1100 {Ep(1)} MGCP 1.0\nC: A3C47F21\nI: FDE234C1\nM: sendrecv\n\n" + Loopback.Sdp(40004));
            cap.Wait("CallModified");
            cap.net.SendRtp(40004, 40002, 0, 0xFF, 5, 333);
            Hangup(1, 1101);
            object[] idle = cap.Wait("CallIdle")[0];
            object[] completed = cap.Wait("RecordCompleted")[0];

            object[] offered = cap.All("CallOffered")[0];
            Assert.Equal(0, offered[0]);
            Assert.Equal("MGCP", offered[1]);
            Assert.StartsWith("101", (string)offered[3]);
            Assert.StartsWith("201", (string)offered[5]);
            Assert.Equal((int)Vr2Directions.Outbound, offered[9]);
            object[] connected = cap.All("CallConnected")[0];
            string audioFile = (string)connected[9];
            Assert.EndsWith("call1", audioFile);
            Assert.Equal(1, cap.All("CallInProgress").Count);
            // The listened channel gets every datagram, marked with its direction.
            var heard = cap.All("AudioBuffer");
            Assert.Equal(55, heard.Count(h => (int)h[3] == 0));
            Assert.Equal(50, heard.Count(h => (int)h[3] == 1));

            // StartRecord's answer comes back with RecordCompleted (raised off the capture thread);
            // StartRecord comes before CallIdle frees the channel.
            object[] start = cap.All("StartRecord")[0];
            Assert.Same(start[1], completed[0]);
            Assert.NotEqual(start[2], completed[4]);
            var order = cap.events.Select(e => e.name).ToList();
            Assert.True(order.IndexOf("StartRecord") < order.IndexOf("CallIdle"));
            Assert.Equal(1, cap.All("ArrayItemCleared").Count);
            Assert.Empty(VoipRecLib.mgcpConnections);
            Assert.Equal(-1, VoipRecLib.connectionsArray.GetIdx(Ep(1)));

            // Times come from the capture: offered <= connected <= ended, all within this test.
            DateTime init = (DateTime)idle[6], connect = (DateTime)idle[7], end = (DateTime)idle[8];
            Assert.True(before <= init && init <= connect && connect <= end && end <= DateTime.Now);
            Assert.Equal(1, idle[12]);

            using (var wav = new WaveFileReader(Path.Combine(cap.dir, "call1.wav"))) {
                Assert.Equal(new WaveFormat(8000, 16, 1), wav.WaveFormat);
                Assert.Equal(wav.TotalTime, (TimeSpan)completed[3]);
                // The file runs from the connect on: silence until the far end's second of speech (sent at once).
                Assert.InRange(wav.TotalTime, TimeSpan.FromSeconds(1), end - connect + TimeSpan.FromSeconds(1));
            }
            var samples = cap.Samples("call1.wav");
            short speech = NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(0x80);
            int first = Array.IndexOf(samples, speech);
            Assert.Equal(8000, samples.Count(s => s == speech));
            Assert.Equal(first + 7999, Array.LastIndexOf(samples, speech));
            Assert.All(samples.Take(first), s => Assert.Equal(0, s));
        }

        [Fact]
        public void ARecordingEndsWithACallRemovedElsewhereAndWithTheCapture() {
            // The MGCP state machine drops some calls itself: the next packet ends the recording and frees the channel.
            Connect(1, 40000, 1000);
            Thread.Sleep(300);
            VoipRecLib.mgcpConnections.Remove(Ep(1));
            cap.net.SendRtp(40000, 40002, 0, 0x80, 1, 111);
            cap.Wait("RecordCompleted");
            Assert.Equal(-1, VoipRecLib.connectionsArray.GetIdx(Ep(1)));
            // Stopping the capture finishes the WAV of a call still open.
            Connect(2, 40010, 2000);
            cap.net.SendRtp(40010, 40012, 0, 0x80, 50, 111);
            cap.Wait("CallInProgress");
            cap.vrl.FreeCapture();
            TimeSpan total = (TimeSpan)cap.Wait("RecordCompleted", 2)[1][3];
            Assert.NotEqual(TimeSpan.Zero, total);
            using (var wav = new WaveFileReader(Path.Combine(cap.dir, "call2.wav")))
                Assert.Equal(total, wav.TotalTime);
        }

        [Fact]
        public void PhoneKeysInACallGiveDtmfAndTheOwnerNamesTheCaller() {
            Connect(1, 40000, 1000);
            cap.net.Send(2427, 2727, $"NTFY 1100 {Ep(1)} MGCP 1.0\nX: 1\nO: KY/fk0735\n");
            cap.net.Send(2427, 2727, $"NTFY 1101 {Ep(1)} MGCP 1.0\nX: 1\nO: KY/fk0723\n");
            var dtmf = cap.Wait("DTMF", 5);
            // The three dialled digits, then the keys pressed in the call.
            Assert.Equal(new[] { "2", "0", "1", "5", "#" }, dtmf.Select(d => (string)d[2]));
            Assert.Equal("5 # ", dtmf.Last()[3]);
            Assert.Equal(0, dtmf.Last()[0]);
            Assert.Equal("101", VoipRecLib.mgcpConnections[Ep(1)].ownerDN);
            Assert.Equal("101:", cap.All("CallOffered")[0][3]);
        }

        [Theory]
        [InlineData('*', "2a")]
        [InlineData('5', "35")]
        public void ThePauseKeyLeavesTheAudioBetweenItsPressesOut(char key, string code) {
            Connect(1, 40000, 1000);
            // The pause key ('*' is the default) pauses the recording and resumes it.
            cap.vrl.SetPauseDTMFKey(key);
            cap.net.SendRtp(40000, 40002, 0, 0x80, 25, 1);
            cap.net.Send(2427, 2727, $"NTFY 1100 {Ep(1)} MGCP 1.0\nX: 1\nO: KY/fk07{code}\n");
            cap.net.SendRtp(40000, 40002, 0, 0x90, 25, 1, 25);
            cap.net.Send(2427, 2727, $"NTFY 1101 {Ep(1)} MGCP 1.0\nX: 1\nO: KY/fk07{code}\n");
            cap.net.SendRtp(40000, 40002, 0, 0xA0, 25, 1, 50);
            Thread.Sleep(300);
            Hangup(1, 1102);
            cap.Wait("RecordCompleted");
            var samples = cap.Samples("call1.wav");
            int Count(byte b) => samples.Count(x => x == NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(b));
            Assert.Equal(new[] { 4000, 0, 4000 }, new[] { Count(0x80), Count(0x90), Count(0xA0) });
        }

        [Fact]
        public void ALineKeyAnswersWhileItRingsAndCallsOutOtherwise() {
            // Phone 1's line lamp flashes (no ring signal, no call yet); phone 2's is dark.
            cap.vrl.SetMgcpPhonesReference("00aabbccdd01", "101");
            cap.vrl.SetMgcpPhonesReference("00aabbccdd02", "102");
            cap.net.Send(2727, 2427, $"RQNT 1 {Ep(1)} MGCP 1.0\nX: 1\nS: D/ks(0e00,r24i)\n");
            for (int n = 1; n <= 2; n++) {
                cap.net.Send(2427, 2727, $"NTFY {n}1 {Ep(n)} MGCP 1.0\nX: 1\nO: KY/fk0c01\n");
                cap.net.Send(2727, 2427, $"CRCX {n}2 {Ep(n)} MGCP 1.0\nC: A3C47F2{n}\nM: sendrecv\n\n" + Loopback.Sdp(40000 + 10 * n));
                cap.Wait("CallOffered", n);
            }
            var offered = cap.All("CallOffered");
            Assert.Equal((int)Vr2Directions.Inbound, offered[0][9]);
            Assert.Equal("101:", offered[0][5]);
            Assert.Equal((int)Vr2Directions.Outbound, offered[1][9]);
            Assert.Equal("102", offered[1][3]);
        }

        [Fact]
        public void AHangupThatAlsoStopsTheSignalsEndsTheCall() {
            Connect(1, 40000, 1000);
            cap.net.Send(2727, 2427, $"DLCX 1100 {Ep(1)} MGCP 1.0\nC: A3C47F21\nI: FDE234C1\nX: 2\nS:\n");
            cap.Wait("CallIdle");
        }

        [Fact]
        public void APhoneAddedAgainAfterTheTableWasReplacedIsTracked() {
            cap.vrl.SetMgcpPhonesReference("00aabbccdd01", "101");
            cap.vrl.SetMgcpPhonesReferenceTable(new System.Collections.Generic.Dictionary<string, string>());
            Connect(1, 40000, 1000);
            Assert.StartsWith("101", (string)cap.All("CallOffered")[0][3]);
        }

        [Fact]
        public void DisplaySignalsAreReportedAndDecoded() {
            // "Вася" in code page 1251, a line break and "201".
            string lcdp = "lcdp(20100008C2E0F1FF0A323031)";
            cap.net.Send(2727, 2427, $"RQNT 1 {Ep(1)} MGCP 1.0\nX: 1\nS: D/{lcdp}\n");
            object[] ev = cap.Wait("Lcdp")[0];
            Assert.Equal(new object[] { lcdp, Ep(1) }, ev);
            var parsed = global::VRL.Utilities.MgcpParametersLogger.ParseLCDP(lcdp);
            Assert.Equal("Вася\n201", parsed.Phone);
            Assert.Null(global::VRL.Utilities.MgcpParametersLogger.ParseLCDP("las(0100000003323031)"));
        }

        [Fact]
        public void ARepeatedDatagramIsCountedOnceAsADuplicate() {
            cap.vrl.SetMgcpPhonesReference("00aabbccdd01", "101");
            ulong before = VoipRecLib.duplicatedPackets;
            cap.net.Send(2427, 2727, $"NTFY 1 {Ep(1)} MGCP 1.0\nX: 1\nO: KY/fk0200\n");
            string digit = $"NTFY 2 {Ep(1)} MGCP 1.0\nX: 1\nO: KY/fk0737\n";
            cap.net.Send(2427, 2727, digit);
            cap.net.Send(2427, 2727, digit);
            cap.Wait("DTMF");
            Thread.Sleep(300);
            Assert.Equal(before + 1, VoipRecLib.duplicatedPackets);
            Assert.Equal("7", VoipRecLib.mgcpConnections[Ep(1)].dialed);
        }

        [Fact]
        public void UnlicensedA45SecondCallGivesA30SecondWav() {
            Assert.False(VoipRecLib.IsLicensed);
            Connect(1, 40000, 1000);
            cap.net.SendRtp(40000, 40002, 8, 0xD5, 45 * 50, 111);
            Thread.Sleep(500);
            Hangup(1, 1100);
            var completed = cap.Wait("RecordCompleted")[0];
            Assert.Equal(30.0, ((TimeSpan)completed[3]).TotalSeconds, 2);
        }

        [Fact]
        public void AFifthSimultaneousCallIsNotRecorded() {
            Assert.Equal(4, cap.vrl.licensedChnQty);
            // A host that asks for more channels than licensed: the fifth call takes slot 4 but is not recorded.
            VoipRecLib.connectionsArray = new ConnectionsIndexesArray(8);
            for (int n = 1; n <= 5; n++) Connect(n, 40000 + 10 * n, 1000 * n);
            Assert.Equal(new object[] { 0, 1, 2, 3, 4 }, cap.All("CallOffered").Select(o => o[0]));
            for (int n = 1; n <= 5; n++) Hangup(n, 1000 * n + 100);
            cap.Wait("CallIdle", 5);
            Assert.Equal(new object[] { 0, 1, 2, 3 }, cap.All("StartRecord").Select(o => o[0]).OrderBy(o => o));
            Assert.Equal(5, cap.All("ArrayItemCleared").Count);
        }
    }
}
