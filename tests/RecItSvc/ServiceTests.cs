using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using BradaTro.Serialization;
using SIP_Recorder;
using Tests.SIPRecorder;
using Xunit;

namespace Tests.RecItSvc {
    /// <summary>
    /// xunit disposes the class after each test, so a service left running by a failed assertion is
    /// killed.
    /// </summary>
    public class ServiceTests : IDisposable {
        Service svc;

        public void Dispose() => svc?.Dispose();

        /// <summary>
        /// Polls up to 100 times, 50 ms apart, about 5 s. It then asserts once more, so a condition
        /// that turns true at the very end still passes.
        /// </summary>
        static void Until(Func<bool> condition) {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// The ref argument is replaced by the decoded object. The cast throws if that object is
        /// not a T.
        /// </summary>
        static T Deserialize<T>(string b64) {
            object o = new object();
            BinaryObjectSerialization.Deserialization(b64, ref o);
            return (T)o;
        }

        [Fact]
        public void StartsServesAndExitsInConsoleModeAndWritesEvent1598InServiceMode() {
            svc = new Service();
            // With the lists deleted, the start must write them again: flt.txt holding "udp", plus
            // bl.txt and wl.txt.
            foreach (string list in new[] { "flt.txt", "bl.txt", "wl.txt" }) File.Delete(Path.Combine(svc.dir, list));
            svc.Start();
            Assert.Equal("udp", File.ReadAllText(Path.Combine(svc.dir, "flt.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(svc.dir, "bl.txt")) && File.Exists(Path.Combine(svc.dir, "wl.txt")));
            Assert.Contains("Recorder Action: Log Level", svc.Output);
            // A PLSLOGIN frame shows that the service accepts connections.
            using (var client = new Client()) client.Next("PLSLOGIN");
            Assert.True(svc.Exit() == 0, svc.Output);
            Assert.Contains("RecIt Server has finished the work on User Service Stop Request.", svc.Output);

            // Service mode, under mono-service; SIGTERM stops it.
            string events = TestSupport.NewFolder();
            // This second service is not held in svc, so the finally below disposes it.
            var service = new Service(s => s.logLevel = 2);
            try {
                // No ready text is given, since mono-service has no console. The lock file lives
                // in the copy, and MONO_EVENTLOG_TYPE sends the event log into the events folder.
                service.Start("mono-service", "--no-daemon -l:" + Path.Combine(service.dir, "lock") + " RecItSvc.exe", null, ("MONO_EVENTLOG_TYPE", "local:" + events));
                string log = Path.Combine(events, "Application", "1.log");
                // Up to 200 checks, 50 ms apart, about 10 s.
                for (int i = 0; i < 200 && !(File.Exists(log) && File.ReadAllText(log).Contains("RecItSvc started.")); i++) Thread.Sleep(50);
                Assert.Contains("InstanceID: 1598", File.ReadAllText(log));
                Assert.Contains("Source: RecItSvc", File.ReadAllText(log));
                using (var client = new Client()) client.Next("PLSLOGIN");

                // The remote console (found by UDP; commands in on 15002, output back on 15052) answers set debug level,
                // once the service's console waits for it (at log level 2 its log says so).
                string tclog = Path.Combine(service.dir, "tclog.txt");
                for (int i = 0; i < 200 && !(File.Exists(tclog) && File.ReadAllText(tclog).Contains("Remote console not connected yet.")); i++) Thread.Sleep(50);
                // The reply socket is bound before the discovery datagram goes out, so the answer
                // cannot arrive unheard. The 5000 ms timeout makes Receive throw rather than hang.
                using (var replies = new UdpClient(new IPEndPoint(IPAddress.Loopback, 60607)))
                using (var discovery = new UdpClient()) {
                    // The listener starts before the address is sent, because the service connects
                    // back to 15052 once it reads that address.
                    var listener = new TcpListener(IPAddress.Loopback, 15052);
                    listener.Start();
                    replies.Client.ReceiveTimeout = 5000;
                    // 14 is the byte length of "remote console".
                    discovery.Send(Encoding.ASCII.GetBytes("remote console"), 14, new IPEndPoint(IPAddress.Loopback, 60658));
                    IPEndPoint from = null;
                    replies.Receive(ref from);
                    using (var input = new TcpClient("127.0.0.1", 15002)) {
                        input.GetStream().Write(Encoding.UTF8.GetBytes("127.0.0.1"), 0, 9);
                        // 5,000,000 µs gives the service up to 5 s to connect back.
                        Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead));
                        using (TcpClient output = listener.AcceptTcpClient()) {
                            listener.Stop();
                            output.ReceiveTimeout = 5000;
                            string Type(string line, string answer) {
                                // line.Length equals the byte count only because the lines typed
                                // here are ASCII.
                                input.GetStream().Write(Encoding.UTF8.GetBytes(line), 0, line.Length);
                                string got = "";
                                var buffer = new byte[4096];
                                // Read until the answer comes (the link's heartbeats come every 5 s) or 10 s are up.
                                for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 10000 && !got.Contains(answer); ) got += Encoding.UTF8.GetString(buffer, 0, output.GetStream().Read(buffer, 0, buffer.Length));
                                return got;
                            }
                            Type("set debug level", "Enter debug log level");
                            Assert.Contains("Debug log level: 3", Type("3", "Debug log level"));
                        }
                    }
                }
                // SIGTERM must stop the service within 15 s.
                Process.Start("kill", "-TERM " + service.process.Id).WaitForExit();
                Assert.True(service.process.WaitForExit(15000));
            } finally {
                service.Dispose();
            }
        }

        [Fact]
        public void LogsInAUserRejectsAWrongOneAndDropsTheSilentAndTheClosed() {
            svc = new Service().Start();
            using (var user = new Client()) {
                user.Login("Admin!Admin");
                XmlDocument result = user.Next("LOGINRESULT");
                Assert.Equal("APPROVED", result["message"]["LOGINRESULT"].InnerText);
                Assert.Equal("Admin", Deserialize<User>(result["message"]["RIGHTS"].InnerText).Login);
                // Two seconds of silence after logging in do not drop this client. The client
                // below that never logs in is dropped.
                Thread.Sleep(2000);
                Assert.False(user.closed);
                svc.Command("get users");
                Assert.Contains("RecIt Application", svc.Output);

                user.Send(("CLIENTCLOSED", "CLIENTCLOSED"));
                user.WaitClosed();
            }
            using (var wrong = new Client()) {
                wrong.Login("Admin!nimdA");
                Assert.Equal("REJECTED", wrong.Next("LOGINRESULT")["message"]["LOGINRESULT"].InnerText);
                wrong.WaitClosed();
            }
            // A message that is not well-formed XML is dropped, and the connection reads the next one.
            using (var client = new Client()) {
                // "R&D" goes out unescaped, so this frame is not well-formed XML.
                client.Send(("BL", ""), ("BL_VALUE", "R&D"));
                client.Login("Admin!Admin");
                Assert.Equal("APPROVED", client.Next("LOGINRESULT")["message"]["LOGINRESULT"].InnerText);
            }
            using (var silent = new Client()) {
                silent.Next("PLSLOGIN");
                silent.WaitClosed(3000);
            }
            using (var client = new Client()) {
                // This login receives settings, phones, trunks, the activation state and at least
                // four Event frames without asking for them.
                client.Login("NOTREQUIRED");
                Deserialize<RecSettings>(client.Next("SERVER_SETTINGS")["message"]["B64VALUE"].InnerText);
                client.Next("SERVER_IPPHONES");
                client.Next("SERVER_TRUNKS");
                Assert.StartsWith("NOT_ACTIVATED?", client.Next("ACTIVATION_STATE_ACK")["message"]["ACTIVATION_STATE_ACK"].InnerText);
                client.Next("Event", 4);
                Assert.Contains(client.All("Event"), e => e.InnerText == "Started at NIC: 1");
            }
        }

        [Fact]
        public void SettingsAreSentCheckedSavedAndTheListsRewrittenThenRestartEndsTheProcess() {
            svc = new Service().Start();
            string F(string name) => File.ReadAllText(Path.Combine(svc.dir, name));
            using (var client = new Client()) {
                client.Login("Admin!Admin");
                client.Next("LOGINRESULT");
                client.Send(("NEED_SETTINGS", "NEED_SETTINGS"));
                var settings = Deserialize<RecSettings>(client.Next("SERVER_SETTINGS")["message"]["B64VALUE"].InnerText);
                Assert.Equal("127.0.0.1", settings.SrvIP);
                client.Next("SERVER_IPPHONES");
                client.Next("SERVER_TRUNKS");

                string records = settings.records_path;
                // A records path the service cannot use is refused, and the reply names that path.
                settings.records_path = Path.Combine(svc.dir, "none.db");
                client.Send(("NEW_SETTINGS", ""), ("B64VALUE", BinaryObjectSerialization.Serialization(settings)));
                Assert.Contains("none.db", client.Next("NEW_SERVER_SETTINGS_INCORRECT").InnerText);
                // A B64VALUE of a type that no message carries is refused.
                int refused = svc.Mark;
                client.Send(("NEW_SETTINGS", ""), ("B64VALUE", BinaryObjectSerialization.Serialization(new System.Collections.ArrayList { "ru" })));
                svc.WaitFor("Type System.Collections.ArrayList is not admitted.", refused);
                // Restoring the real records path lets the next NEW_SETTINGS be accepted. The call
                // below is checked against the PBX_IP set here.
                settings.records_path = records;
                settings.locale = "ru";
                settings.PBX_IP = "127.0.0.1";
                client.Send(("NEW_SETTINGS", ""), ("B64VALUE", BinaryObjectSerialization.Serialization(settings)));
                // The settings are saved some time after the message is handled, so the test waits
                // on the file.
                Until(() => svc.Settings?.locale == "ru");
                Assert.True(File.Exists(Path.Combine(svc.dir, "receivedSettings.xml")));

                // After new settings, users sent with USERS_SETTINGS log in at once.
                settings.usersMailList.Add(new User { Name = "Operator", Login = "op", Password = "pw" });
                client.Send(("USERS_SETTINGS", ""), ("B64VALUE", BinaryObjectSerialization.Serialization(settings)));
                using (var op = new Client()) {
                    op.Login("op!pw");
                    Assert.Equal("APPROVED", op.Next("LOGINRESULT")["message"]["LOGINRESULT"].InnerText);
                    op.Send(("CLIENTCLOSED", "CLIENTCLOSED"));
                    op.WaitClosed();
                }
                Assert.Contains(svc.Settings.usersMailList, u => u.Login == "op");
                // The recorder reads the same new settings: a call's direction is resolved by the PBX address sent.
                using (var call = new SipCall(42400)) {
                    int mark = svc.Mark;
                    call.Connect();
                    svc.WaitFor("RequestedUri: 127.0.0.1 ", mark);
                    call.Hangup();
                }

                // SendRaw is needed for the Nr0 attributes, which Send cannot write. Each file is
                // written as number;value.
                client.SendRaw("<IPPHONES>NEWFILE</IPPHONES><EXT Nr0=\"00aabbccdd01\">101</EXT>");
                client.SendRaw("<TRUNKS>NEWFILE</TRUNKS><TRUNK Nr0=\"5550100\">201</TRUNK>");
                client.Next("READY_TO_RESTART");
                Assert.Equal("101;00aabbccdd01", F("ipphones.bns").Trim());
                Assert.Equal("201;5550100", F("trunks.bns").Trim());
                client.Send(("FILTER", ""), ("FILTER_VALUE", "udp and port 5060"));
                client.Send(("BL", ""), ("BL_VALUE", "666"));
                client.Send(("WL", ""), ("WL_VALUE", "101"));
                // FILTER, BL and WL get no reply, so the files are read after a pause.
                Thread.Sleep(300);
                Assert.Equal("udp and port 5060", F("flt.txt").Trim());
                Assert.Equal("666", F("bl.txt").Trim());
                Assert.Equal("101", F("wl.txt").Trim());
                client.Send(("RELOAD_LISTS", ""));
                Thread.Sleep(300);
                // get bl shows the running lists, so 666 there proves RELOAD_LISTS read bl.txt.
                Assert.Contains("666", svc.Command("get bl"));

                client.Send(("RESTARTNOW", "WONTRATSER"));
                Assert.Equal("Message: SERVERCLOSED", client.Next("ConnectionState")["message"]["ConnectionState"].InnerText);
                Assert.True(svc.process.WaitForExit(15000));
                // A restart ends the process with code 1, where the console's exit gives 0.
                Assert.True(svc.process.ExitCode == 1, svc.Output);
            }
        }

        [Fact]
        public void ACallCapturedOnLoReachesTheClientsAndTheRecords() {
            svc = new Service(s => s.PBX_IP = "127.0.0.1").Start();
            using (var client = new Client())
            using (var call = new SipCall(42000)) {
                client.Login("Admin!Admin");
                client.Next("LOGINRESULT");
                call.Connect();
                XmlElement offered = client.Next("State")["message"];
                Assert.Equal("OnCallOffered", offered["State"].InnerText);
                // The first call takes channel 0.
                Assert.Equal("0", offered["ChanIndex"].InnerText);
                Assert.Equal("SIP", offered["protocol"].InnerText);
                Assert.Contains("sip:101@127.0.0.1", offered["CallerID"].InnerText);
                Assert.Contains("sip:201@127.0.0.1", offered["CalleeID"].InnerText);
                string audioFile = offered["AudioFile"].InnerText;
                Assert.NotEmpty(audioFile);
                Assert.Equal("OnCallConnected", client.Next("State", 2)["message"]["State"].InnerText);
                call.Talk(50);
                call.Hangup();

                using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(svc.dir, "Records", "records.db") + ";Version=3")) {
                    db.Open();
                    var caller = new System.Data.SQLite.SQLiteCommand("SELECT CALLER_ID FROM records WHERE ID = @id", db);
                    // The record's ID is the audio file's name after its last backslash, so
                    // "…\Records\x1" gives "x1".
                    caller.Parameters.AddWithValue("@id", audioFile.Substring(audioFile.LastIndexOf('\\') + 1));
                    // The record is written after the hang-up, so the caller is polled for.
                    Until(() => (string)caller.ExecuteScalar() == "101");
                }
            }
        }

        [Fact]
        public void AListenedChannelsAudioIsForwardedByUdpUntilClosed() {
            svc = new Service(s => s.PBX_IP = "127.0.0.1").Start();
            using (var client = new Client())
            using (var call = new SipCall(42100))
            using (var listener = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 46000))) {
                client.Login("Admin!Admin");
                client.Next("LOGINRESULT");
                call.Connect();
                client.Next("State", 2);
                client.Send(("SETUP_UDP_CONNECTION", "127.0.0.1:46000"), ("REQUIRED_CHN", "0"));
                // Each listened channel is followed by a space, and with none the text ends at
                // "listen: ".
                Assert.Equal("Channels are set to listen: 0 ", client.Next("ConnectionState")["message"]["ConnectionState"].InnerText);
                call.Talk(20);
                listener.Client.ReceiveTimeout = 2000;
                var from = new System.Net.IPEndPoint(0, 0);
                // 20 packets each way make 40. With the 2000 ms timeout, Receive throws if fewer
                // arrive.
                var heard = Enumerable.Range(0, 40).Select(i => listener.Receive(ref from)).ToList();
                // channel, direction, then the RTP datagram.
                Assert.All(heard, p => Assert.Equal(2 + 12 + 160, p.Length));
                // Byte 0 is the channel, which is 0 for this call.
                Assert.All(heard, p => Assert.Equal(0, p[0]));
                // Byte 14 is the first payload byte, after 2 prefix bytes and the 12-byte header.
                // 0x80 marks the phone's side and 0xFF the far end's.
                Assert.Equal(20, heard.Count(p => p[14] == 0x80));
                Assert.Equal(20, heard.Count(p => p[14] == 0xFF));

                client.Send(("SETUP_UDP_CONNECTION", "CLOSE"));
                Assert.Equal("Channels are set to listen: ", client.Next("ConnectionState", 2)["message"]["ConnectionState"].InnerText);
                call.Talk(5);
                // After CLOSE nothing arrives within the 2 s timeout, so Receive throws.
                Assert.Throws<System.Net.Sockets.SocketException>(() => listener.Receive(ref from));
                call.Hangup();
            }
        }

        [Fact]
        public void TheLicenceIsReportedNotActivatedWithItsOptionsAndAKeyIsRefused() {
            svc = new Service().Start();
            using (var client = new Client()) {
                client.Login("Admin!Admin");
                client.Next("LOGINRESULT");
                client.Send(("ACTIVATE_KEY_STATE_REQUEST", ""));
                Assert.StartsWith("License Check Requested From: 127.0.0.1", client.Next("Information")["message"]["Information"].InnerText);
                XmlElement state = client.Next("ACTIVATION_STATE_ACK")["message"];
                Assert.StartsWith("NOT_ACTIVATED?", state["ACTIVATION_STATE_ACK"].InnerText);
                Assert.All(Enumerable.Range(0, 4), i => Assert.NotNull(state["MainParameter" + i]));
                Assert.Equal(16, state.ChildNodes.Cast<XmlElement>().Count(e => e.HasAttribute("Trial")));

                client.Send(("ACTIVATE_KEY", ""), ("REGISTRATION_KEY", "AAAA-BBBB-CCCC-DDDD"));
                // The key is refused: the second ACK still reports NOT_ACTIVATED.
                Assert.StartsWith("NOT_ACTIVATED?", client.Next("ACTIVATION_STATE_ACK", 2)["message"]["ACTIVATION_STATE_ACK"].InnerText);
            }
        }

        [Fact]
        public void ACstaServersSynchroDataReachesTheRecorderAndARecordingComesAsBase64() {
            svc = new Service(s => s.PBX_IP = "127.0.0.1").Start();
            // 3000 bytes counting 0 to 255 over and over, so the Base64 comparison also checks
            // their order.
            byte[] wav = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(svc.dir, "Records", "rec1.wav"), wav);
            using (var user = new Client())
            using (var csta = new Client())
            using (var call = new SipCall(42200)) {
                user.Login("Admin!Admin");
                user.Next("LOGINRESULT");
                csta.Login("CSTASERVER");
                Assert.Equal("APPROVED", csta.Next("LOGINRESULT")["message"]["LOGINRESULT"].InnerText);
                // The line with this connection's address has its type three lines below. \r?
                // allows either line ending.
                Assert.Matches("User IP +127.0.0.1:" + csta.LocalPort + "\\r?\n.*\\r?\n.*\\r?\nUser Type +CSTA_SERVER", svc.Command("get users"));

                call.Connect();
                // The first State's UniqueID ties the synchro data to this call.
                string id = user.Next("State")["message"]["UniqueID"].InnerText;
                var synchro = new global::BradaTro.Call.RecitSynchroData { ParentCallNr = 77, Protocol = "SIP", CallDirection = "INC", RecitUniqueID = id, CallingDevice = "5550100" };
                int mark = svc.Mark;
                csta.Send(("CALL_SYNCHRO_DATA", BinaryObjectSerialization.Serialization(synchro)), ("LOCAL_CALLS_DISABLED", "false"), ("TO_COMMAND", "Synchro"));
                Assert.Contains(id, svc.WaitFor("Check SIP connection", mark));
                call.Hangup();

                // The file is asked for by its name without ".wav".
                user.Send(("TO_COMMAND", "S64Request"), ("AudioFile", "rec1"));
                XmlElement reply = user.Next("S64Reply")["message"];
                Assert.Equal(Convert.ToBase64String(wav), reply["AudioFileValue"].InnerText);
            }
        }

        [Fact]
        public void TheStateIsPushedEveryFiveSecondsAndEachMinuteExpiredRecordsGoAndInactivityIsMailed() {
            svc = new Service(s => {
                // max_days 1 makes the inserted record expire. inactivityPeriod 0, with
                // notifications on, sends the inactivity mail to the first user's address.
                s.max_days = 1;
                s.inactivityPeriod = 0;
                s.sendEmailErrorNotifications = true;
                s.usersMailList[0].GetEmailNotifications = true;
                s.usersMailList[0].Email1 = "admin@example.test";
            });
            string old = Path.Combine(svc.dir, "Records", "old.wav");
            File.WriteAllBytes(old, new byte[1000]);
            // The row with ID "old" is the record whose COMMENT changes when its file is deleted.
            using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(svc.dir, "Records", "records.db") + ";Version=3")) {
                db.Open();
                var insert = new System.Data.SQLite.SQLiteCommand("INSERT INTO records (ID, COMMENT) VALUES (@id, @comment)", db);
                insert.Parameters.AddWithValue("@id", "old");
                insert.Parameters.AddWithValue("@comment", "SIP");
                insert.ExecuteNonQuery();
            }
            // The listener starts before the service, because the service connects to 15985 to
            // push its state.
            var sync = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 15985);
            sync.Start();
            try {
                // The minute's work comes sooner on a clock ten times as fast that starts a day
                // after the file was written, 20 seconds before minute 5.
                svc.Start(env: new[] { ("LD_PRELOAD", Path.Combine(Directory.GetDirectories("/usr/lib", "*-linux-gnu")[0], "faketime", "libfaketimeMT.so.1")),
                    ("FAKETIME", "@" + DateTime.Now.AddDays(2).ToString("yyyy-MM-dd") + " 10:04:40 x10"), ("NO_FAKE_STAT", "1") });
                using (var client = new Client()) {
                    client.Login("NOTREQUIRED");
                    using (var pushed = sync.AcceptTcpClient()) {
                        var reader = new StreamReader(pushed.GetStream());
                        string push = "";
                        // Read returns -1 at the end of the stream, which stops the loop even
                        // without a full frame.
                        for (int c; !push.Contains("</message>") && (c = reader.Read()) >= 0; ) push += (char)c;
                        Assert.Contains("<recordsQty>1</recordsQty><locale>en</locale><IP_Address>127.0.0.1", push);
                    }
                    svc.WaitFor("Mailer. Email added: admin@example.test", 0, 15000);
                    Until(() => !File.Exists(old));
                    using (var db = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(svc.dir, "Records", "records.db") + ";Version=3")) {
                        db.Open();
                        var comment = new System.Data.SQLite.SQLiteCommand("SELECT COMMENT FROM records WHERE ID = @id", db);
                        comment.Parameters.AddWithValue("@id", "old");
                        Assert.Equal("Expired Audio File has been deleted", comment.ExecuteScalar());
                    }
                    // An unactivated licence is no change.
                    Assert.Empty(client.All("LICENSE_CHANGED"));
                }
            } finally {
                sync.Stop();
            }
        }

        [Fact]
        public void TheConsoleCommandsAnswer() {
            svc = new Service(s => {
                s.PBX_IP = "127.0.0.1";
                s.smtpServer = "127.0.0.1";
                s.smtpPort = 1234;
                s.smtpFrom = "recorder@example.test";
                s.smtpPassword = "secret";
            });
            // Written before Start, so that get ip phones lists 101.
            File.WriteAllText(Path.Combine(svc.dir, "ipphones.bns"), "101;00aabbccdd01\n");
            svc.Start();
            using (var client = new Client())
            using (var call = new SipCall(42300))
            using (var sink = new SmtpSink()) {
                client.Login("Admin!Admin");
                client.Next("LOGINRESULT");
                call.Connect();
                client.Next("State", 2);

                Assert.Contains("Show this help", svc.Command("help"));
                Assert.Contains("<SrvIP>127.0.0.1</SrvIP>", svc.Command("print settings"));
                Assert.Contains("Actions:", svc.Command("get actions"));
                // The lists are rewritten under the running service. Only reload lists makes get
                // bl and get wl show them.
                File.WriteAllText(Path.Combine(svc.dir, "bl.txt"), "666\n");
                File.WriteAllText(Path.Combine(svc.dir, "wl.txt"), "101\n");
                svc.Command("reload lists");
                Assert.Contains("666", svc.Command("get bl"));
                Assert.Contains("101", svc.Command("get wl"));
                Assert.Contains("Channel 3", svc.Command("get channels"));
                Assert.Contains("Filters defined at network interface: lo", svc.Command("get filters"));
                Assert.Matches("IP Phone +101 +00aabbccdd01", svc.Command("get ip phones"));
                Assert.Contains("Nr: 0  connection id: " + client.All("State")[0]["message"]["UniqueID"].InnerText, svc.Command("get indexes"));
                Assert.Contains("Activation State: NOT_ACTIVATED", svc.Command("get lic"));
                Assert.Contains("Private process memory: ", svc.Command("get memory"));
                Assert.Contains("is NOT shared.", svc.Command("get share"));
                Assert.Contains("Received packets: ", svc.Command("get stat"));
                Assert.Contains("User Type                     RecIt Application", svc.Command("get users"));
                Assert.Contains("SIP CONNECTION Channel Index 0", svc.Command("get sip connections"));
                // Phone 101 goes off hook.
                using (var net = new Loopback()) net.Send(2427, 2727, "NTFY 1000 d1@00aabbccdd01 MGCP 1.0\nX: 1\nO: KY/fk0200\n");
                Until(() => svc.Command("get mgcp connections").Contains("MGCP CONNECTION Channel Index"));
                Assert.Matches("Phone: 101\\s+Device state: ", svc.Command("get device state -a"));
                // A command that asks for more waits for its prompt text instead of "->", and the
                // next Command answers it.
                svc.Command("parse lcdp", "Enter parameter");
                Assert.Contains("Parsed from lcdp Phone: 101", svc.Command("lcdp(20000103313031)"));
                // test lists asks for the caller, then the callee, then gives its verdict.
                svc.Command("test lists", "calleR");
                svc.Command("666", "calleE");
                Assert.Contains("Call should NOT be recorded.\n666 found in Black list", svc.Command("201"));
                // send mail asks in turn for the addresses, the subject and the body.
                svc.Command("send mail", "addresses");
                svc.Command("ops@example.test", "subj");
                svc.Command("Test", "body");
                svc.Command("Mail from the console");
                Until(() => sink.mails.Any(m => m.Contains("Mail from the console")));
                Assert.Contains("has not been shared.", svc.Command("share"));
                svc.Command("set debug level", "Enter debug log level");
                Assert.Contains("Debug log level: 3", svc.Command("3"));
                Assert.Contains("OutToTcp = False", svc.Command("setservice"));
                Assert.Contains("OutToTcp = False", svc.Command("resetservice"));
                call.Hangup();
                Assert.True(svc.Exit() == 0, svc.Output);
            }
        }
    }
}
