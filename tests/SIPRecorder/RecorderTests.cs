using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using SIP_Recorder;
using Tests.VRL;
using VRL;
using Xunit;

namespace Tests.SIPRecorder {
    public class RecorderTests {
        /// <summary>
        /// The full sequence of states of a recorded call, in order. Tests compare whole arrays, so
        /// an extra or missing event fails them.
        /// </summary>
        static readonly SipStates[] Recorded = { SipStates.OnCallOffered, SipStates.OnCallConnected, SipStates.CallInProgress,
            SipStates.StartRecord, SipStates.RecordComplete, SipStates.DatabaseRecordComplete };

        [Fact]
        public void AnMgcpCallBecomesEventsAWavAndARow() {
            // Line format is extension;MAC. It is written before the run starts so the recorder
            // reads it, and the run deletes it on Dispose.
            File.WriteAllText(RecorderRun.Beside("ipphones.bns"), "101;00aabbccdd01\n");
            using (var run = new RecorderRun()) {
                run.MgcpConnect();
                run.Wait(SipStates.OnCallConnected);
                run.net.SendRtp(40000, 40002, 0, 0x80, 50, 111);
                run.net.SendRtp(40002, 40000, 0, 0xFF, 50, 222);
                Thread.Sleep(200);
                run.MgcpHangup();
                var done = run.Wait(SipStates.DatabaseRecordComplete)[0];

                Assert.Equal(Recorded, run.States.ToArray());
                Assert.Equal((0, (int)Directions.Outgoing, 1L), (done.chan, done.dir, done.records));
                using (var wav = new WaveFileReader(done.audioFile + ".wav")) {
                    Assert.Equal(new WaveFormat(8000, 16, 1), wav.WaveFormat);
                    // 50 packets of 160 PCMU samples at 8000 Hz make one second.
                    Assert.True(wav.TotalTime >= TimeSpan.FromSeconds(1));
                }
                var row = Assert.Single(run.Rows());
                DateTime t = File.GetCreationTime(done.audioFile + ".wav");
                Assert.Equal(Path.GetFileNameWithoutExtension(done.audioFile), row["ID"]);
                // DATE packs the day into bits 0-4, the month into bits 5-8 and the year above
                // them. For example, month 3 and day 15 add 3*32 + 15 = 111 to year*512.
                Assert.Equal((t.Year << 9) + (t.Month << 5) + t.Day, Convert.ToInt32(row["DATE"]));
                // TIME packs hour<<12 + minute<<6 + second, so 10:30:15 is 40960 + 1920 + 15 =
                // 42895. The row's time may sit up to 10 below the file's creation time.
                Assert.InRange(Convert.ToInt32(row["TIME"]), (t.Hour << 12) + (t.Minute << 6) + t.Second - 10, (t.Hour << 12) + (t.Minute << 6) + t.Second);
                Assert.InRange(Convert.ToInt32(row["RINGTIME"]), 0, 10000);
                Assert.InRange(Convert.ToDouble(row["DURATION"]), 0, 10000);
                // SQLite integers come back as long, so the expected numbers are longs. TRUNK is
                // null because no trunks.bns is written here.
                Assert.Equal(new object[] { 1000L, "MGCP", 1L, "101", "201", null }, new[] { "PORT_ID", "COMMENT", "DIRECTION", "EXT", "DIALED_NUMBER", "TRUNK" }.Select(c => row[c]));
                Assert.Equal(1, AudioConvertion.GetRecordsQty(run.settings));
            }
        }

        [Fact]
        public void ASipCallAfterAStoppedAndClosedRecorderIsReportedOnceAndRecorded() {
            // Leaves a stopped and closed recorder behind for the finalizer below.
            StartStopAndClose();
            // Makes 201 trunk 7, which the row's TRUNK shows.
            File.WriteAllText(RecorderRun.Beside("trunks.bns"), "7;201\n");
            using (var run = new RecorderRun(s => s.sipExts = "201\r\n202")) {
                // The closed recorder's finalizer must leave this recorder's handlers and tables alone.
                GC.Collect();
                // The finalizer has run before this call starts.
                GC.WaitForPendingFinalizers();
                string audio = run.SipCall();
                Thread.Sleep(200);

                Assert.Equal(Recorded, run.States.ToArray());
                // One second of 16-bit mono at 8000 Hz is 16000 bytes, so this needs more than a
                // second of audio.
                Assert.True(new FileInfo(audio + ".wav").Length > 16000);
                var row = Assert.Single(run.Rows());
                Assert.Equal(new object[] { "SIP", 2L, "101", "", "201", 7L }, new[] { "COMMENT", "DIRECTION", "CALLER_ID", "DIALED_NUMBER", "EXT", "TRUNK" }.Select(c => row[c]));
            }
        }

        [Fact]
        public void AConnectionLeftBehindRaisesTheArraysAlarmWhenACallEnds() {
            string log = Path.Combine(Environment.CurrentDirectory, "capturedStates.txt");
            // Removed first so only this test's lines are read. File.Delete does not throw when
            // the file is absent.
            File.Delete(log);
            using (var run = new RecorderRun()) {
                // A connection with no call behind it stays in the table after the real call ends,
                // and that is the 1 in the alarm.
                VoipRecLib.sipConnections["left@127.0.0.1"] = new SipConnection();
                run.SipCall();
                Thread.Sleep(500);
                Assert.Contains("Alarm! Arrays disbalance: 1", File.ReadAllText(log));
            }
        }

        [Fact]
        public void ARecorderThatCannotStartSaysWhyAndStaysStopped() {
            var messages = new ConcurrentQueue<string>();
            // Held in a variable so the same delegate is removed in finally.
            ErrorsHandler onError = messages.Enqueue;
            Recorder.ErrorEvent += onError;
            var settings = new RecSettings { nicIndex = VrlCapture.LoopbackIndex(), records_path = Path.Combine(TestSupport.NewFolder(), "records.db") };
            // An empty file opens as a database with no tables.
            File.WriteAllText(settings.records_path, "");
            var recorder = new Recorder(settings, settings.pbx);
            try {
                // A records database without the records table.
                recorder.RunRecorder();
                Assert.False(recorder.Started);
                Assert.Contains(messages, m => m.StartsWith("Records DB not readable:") && m.Contains("no such table"));
                // A NIC index past the machine's NICs.
                settings.nicIndex = 99;
                recorder.Start();
                Assert.False(recorder.Started);
                Assert.Contains("VRL Initialization Error. Incorrect NIC number - more than number of NICs.", messages);
            } finally {
                // Closing and detaching happen even when an assert fails, so later tests get no
                // messages from this recorder.
                recorder.Close();
                Recorder.ErrorEvent -= onError;
            }
        }

        /// <summary>On a thread of its own, so that no stack keeps the closed recorder from its finalizer.</summary>
        static void StartStopAndClose() {
            // The run is built and disposed inside the thread, so after Join no local of this
            // method holds it.
            var t = new Thread(() => { using (var first = new RecorderRun()) first.recorder.rStop(); });
            t.Start();
            t.Join();
        }

        [Fact]
        public void AListenedChannelCarriesChannelDirectionAndPayload() {
            var heard = new ConcurrentQueue<byte[]>();
            ListenedUdpPacketReceived listen = (chan, dir, payload) => heard.Enqueue(payload);
            Recorder.EvtListenedPacketReceived += listen;
            try {
                using (var run = new RecorderRun()) {
                    run.SipConnect("c1@127.0.0.1");
                    run.Wait(SipStates.OnCallConnected);
                    // Set after the connect, so channel 0 is this call's.
                    run.recorder.SetChannelForListening(0);
                    run.net.SendRtp(41000, 41002, 0, 0x80, 5, 7);
                    run.net.SendRtp(41002, 41000, 8, 0xD5, 5, 8);
                    run.Wait(SipStates.CallInProgress);
                    Thread.Sleep(300);
                }
            } finally { Recorder.EvtListenedPacketReceived -= listen; }
            // [channel][direction][the RTP datagram]: direction 0 is what the INVITE's side sends.
            Assert.Equal(10, heard.Count);
            // 2 bytes of channel and direction, a 12-byte RTP header and 160 bytes of payload.
            // p[3] is the RTP marker/payload-type byte (0 or 8), and p[20] lies in the payload.
            Assert.All(heard, p => Assert.Equal(2 + 12 + 160, p.Length));
            Assert.Equal((0, 0, 0x80), heard.Where(p => p[1] == 0).Select(p => (p[0], p[3], p[20])).Distinct().Single());
            Assert.Equal((0, 8, 0xD5), heard.Where(p => p[1] == 1).Select(p => (p[0], p[3], p[20])).Distinct().Single());
        }

        [Fact]
        public void UnlicensedTheRecorderKeepsFourChannelsAndSaysSo() {
            using (var run = new RecorderRun()) {
                Assert.False(run.recorder.licensed);
                Assert.Equal((4, 4, 4), (Recorder.MaxChanNum, Recorder.Channels.Length, VoipRecLib.connectionsArray.connections.Length));
                run.recorder.RenewLicense();
                Assert.Equal(4, Recorder.MaxChanNum);
                // Said once at start and once more by RenewLicense.
                Assert.Equal(2, run.messages.Count(m => m == "RecIt Not Licensed. \nOnly record first 30 seconds of each call!"));
            }
        }
    }
}
