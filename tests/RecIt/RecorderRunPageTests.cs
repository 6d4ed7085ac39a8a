using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using global::RecIt;
using Xunit;
using Service = Tests.RecItSvc.Service;
using SipCall = Tests.RecItSvc.SipCall;

namespace Tests.RecIt {
    /// <summary>The Recorder Run page (View, Recorder Run): connect, live calls, listening, the service's control.</summary>
    public class RecorderRunPageTests {
        /// <summary>
        /// Trimmed and re-added so that bin ends in exactly one '/' whether or not BaseDirectory
        /// already does.
        /// </summary>
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        /// <summary>
        /// A folder for sc.exe's services (XDG_CONFIG_HOME) and the sound stand-in's WAV files
        /// (WINMM_WAVE_FILE), set for the process while the test runs; sc.exe run as the client runs it.
        /// </summary>
        sealed class Host : IDisposable {
            public readonly string dir = TestSupport.NewFolder();
            /// <summary>
            /// Read before the constructor changes it, so that Dispose can put it back.
            /// </summary>
            readonly string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

            public Host() {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
                // Played looks for the waveout-*.wav file in this same folder.
                Environment.SetEnvironmentVariable("WINMM_WAVE_FILE", dir);
            }

            public string Sc(string args) => TestSupport.RunMono(bin + "sc.exe", args, dir).output;

            /// <summary>The service installed and started through sc.exe; waits until it takes clients.</summary>
            public void Install(Service svc) {
                // sc's syntax needs the space after "binPath=".
                Sc("create RecItSvc binPath= " + Path.Combine(svc.dir, "RecItSvc.exe"));
                Sc("start RecItSvc");
                // PLSLOGIN is the sign that the service takes clients; up to 20000 ms are allowed
                // for it to start.
                using (var user = new Tests.RecItSvc.Client()) user.Next("PLSLOGIN", 1, 20000);
            }

            public void Dispose() {
                // The pid file exists only while sc has the service running, so a never-started
                // service is not stopped.
                if (File.Exists(Path.Combine(dir, "sc", "RecItSvc.pid"))) Sc("stop RecItSvc");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Environment.SetEnvironmentVariable("WINMM_WAVE_FILE", null);
            }
        }

        [Fact]
        public void ServerLogsInShowsTheLicenceReloadsListsAndDisconnectAndCloseSayGoodbye() {
            using (var svc = new Service())
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                // Part 0 returns the row count, the Activation item's Enabled state before and
                // after connecting, and the log.
                string[] shown = client.Run(c => new ServerSteps().Go(c, 0));
                // Help -> Activation is enabled once the service has reported the activation state.
                Assert.Equal(new[] { "4", "False True" }, shown.Take(2));
                Assert.Contains("Started at NIC: 1", shown[2]);
                // The connected client is listed among the service's users as "RecIt Application".
                Assert.Contains("RecIt Application", svc.Command("get users"));
                // Written into the service's folder before Reload Lists, so that the reload can
                // only bring 666 from there.
                File.WriteAllText(Path.Combine(svc.dir, "bl.txt"), "666\n");
                client.Run(c => new ServerSteps().Go(c, 1));
                ClientSide.Until(() => svc.Command("get bl").Contains("666"));
                // Part 2 clicks Start/Disconnect while connected, so the client leaves the user
                // list.
                client.Run(c => new ServerSteps().Go(c, 2));
                ClientSide.Until(() => !svc.Command("get users").Contains("RecIt Application"));
                // Part 3 connects again.
                client.Run(c => new ServerSteps().Go(c, 3));
                Assert.Contains("RecIt Application", svc.Command("get users"));
                // Part 4's Close removes the page, and with it the connection.
                Assert.Equal("False", client.Run(c => new ServerSteps().Go(c, 4))[0]);
                ClientSide.Until(() => !svc.Command("get users").Contains("RecIt Application"));
            }
        }

        [Fact]
        public void LiveCallsFillAndClearTheRowsAndTheColumnWidthsStay() {
            using (var svc = new Service(s => s.PBX_IP = "127.0.0.1"))
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                string[] shown = client.Run(c => new CallSteps().Go(c, 0));
                Assert.Matches(@"^127\.0\.0\.1:5062\|.*sip:101@127\.0\.0\.1.*\|.*sip:201@127\.0\.0\.1.*\|(Incoming|Outgoing)$", shown[0]);
                Assert.Equal(new[] { "True", "True", "150" }, shown.Skip(1));
                // Closing the page writes the column widths to dgvcalls.cws in the client's
                // folder.
                Assert.Contains("Status:150", File.ReadAllText(Path.Combine(client.dir, "dgvcalls.cws")));
            }
        }

        [Fact]
        public void PlaySendsTheChannelAndTheCallIsHeardEachDirectionAtItsVolumeUntilStop() {
            // Host comes first: its environment must be set before the service and the client
            // start, and it is disposed last.
            using (var host = new Host())
            using (var svc = new Service(s => { s.PBX_IP = "127.0.0.1"; s.usersMailList[0]._ListenOnLine = true; }))
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                client.Run(c => new ListenSteps().Go(c, 0));
                // At least 3000 samples per direction are needed; only the values of the samples
                // are checked, not their order.
                short[] samples = Played(host.dir);
                // PCMU 0x80 is +32124, 0x00 -32124: the caller at half volume, the callee at a quarter.
                Assert.True(samples.Count(s => Math.Abs(s - 16062) <= 2) >= 3000, "the caller at half volume");
                // 32124 / 2 = 16062 and 32124 / 4 = 8031; ±2 leaves room for rounding.
                Assert.True(samples.Count(s => Math.Abs(s + 8031) <= 2) >= 3000, "the callee at a quarter");
                // Nothing above 17000 means neither direction was played at full volume.
                Assert.DoesNotContain(samples, s => Math.Abs(s) > 17000);
            }
        }

        /// <summary>The samples the sound stand-in has played so far: its one WAV file in dir.</summary>
        static short[] Played(string dir) {
            // Single throws unless exactly one WAV file was written.
            byte[] wav = File.ReadAllBytes(Directory.GetFiles(dir, "waveout-*.wav").Single());
            // The 16-bit samples follow a 44-byte header; e.g. an 8044-byte file holds (8044 - 44)
            // / 2 = 4000 samples.
            return Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();
        }

        [Fact]
        public void StopAndRunServiceStopAndStartItLocalRecordsHereAndIsRefusedWhileItRuns() {
            using (var host = new Host())
            using (var svc = new Service()) {
                host.Install(svc);
                using (var client = ClientSide.Start(true)) {
                    // The path of the records database is handed into the client's domain as
                    // records.
                    string[] shown = client.Run(Path.Combine(bin, "Records", "records.db"), (c, records) => new ServiceSteps { records = records }.Go(c, 0));
                    Assert.Equal(new[] { "The recorder service is stopped", "4", "True",
                        "The recorder service is started", "The recorder service is already running. Connect to it as a server." }, shown);
                }
                // The service's log shows that the stop request went through sc.
                Assert.Contains("finished the work on User Service Stop Request", File.ReadAllText(Path.Combine(host.dir, "sc", "RecItSvc.log")));
                // Run Service has started the service again.
                Assert.Contains("RUNNING", host.Sc("query RecItSvc"));
            }
        }

        [Fact]
        public void TheServicesRestartForNewSettingsReconnectsTheClient() {
            using (var host = new Host())
            using (var svc = new Service()) {
                host.Install(svc);
                // Tag "disconnect" means the button's next action is to disconnect, so the client
                // is connected again.
                using (var client = ClientSide.Start(true))
                    Assert.Equal("disconnect", client.Run(c => new RestartSteps().Go(c, 0))[0]);
            }
        }

        [Fact]
        public void ASavedOutputDeviceThatHasGoneGivesWayToTheFirstAndAPortThatIsNoNumberScansForNoHost() {
            using (var client = ClientSide.Start(false))
                Assert.Equal(new[] { "0", "start" }, client.Run(c => new DeviceAndPortSteps().Go(c, 0)));
        }

        [Fact]
        public void AServerClosedMessageWithoutACauseDisconnects() {
            using (var svc = new Service())
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                Assert.Equal("start", client.Run(c => new ClosedSteps().Go(c, 0))[0]);
            }
        }

        /// <summary>Steps on the run page in the client's domain; Go runs part n of them (0 logs in first).</summary>
        public abstract class RunSteps : ClientSide {
            protected int part;

            /// <summary>
            /// Every part runs on a new object, so c and mf are set again here. Part 0 goes through
            /// Run, which logs in first.
            /// </summary>
            public string[] Go(ClientProgram c, int part) {
                this.part = part;
                if (part == 0) return Run(c);
                this.c = c;
                mf = c.Window<MainForm>();
                return Steps();
            }

            protected RecRunining Page => mf.recRun;
            protected string Log => On(() => Page.rtxLog.Text);
            protected string Dic(string key) => UseDictionary.TextFromDic(key, mf.dic.current_dic);
            /// <summary>
            /// "" for a missing row or a null cell, so polling comparisons never throw before the
            /// row appears.
            /// </summary>
            protected string Cell(int row, string column) =>
                On(() => Page.dgvCalls.RowCount > row ? (string)Page.dgvCalls.Rows[row].Cells[column].Value ?? "" : "");

            protected void WaitLog(string text, int count = 1, int ms = 15000) {
                // A text found count times splits the log into count + 1 pieces; e.g. two
                // occurrences give 3.
                if (!ClientProgram.Wait(() => Log.Split(new[] { text }, StringSplitOptions.None).Length > count, ms))
                    throw new TimeoutException("no " + text + " in the log:\n" + Log);
            }

            /// <summary>
            /// The button is found by its text in the current language; First throws if no button
            /// shows it.
            /// </summary>
            protected void Click(string key) => On(() => Page.btPage.Controls.OfType<Button>().First(b => b.Text == Dic(key)).PerformClick());

            /// <summary>Runs a on the window's thread; closes the message box it shows and returns its text.</summary>
            protected string Box(Action a) {
                // The modal box blocks a, so it must be closed before end() is awaited, or end()
                // never returns.
                Action end = Begin(a);
                Form box = Shown<Form>(f => f.GetType().Name == "MessageBoxForm");
                string text = On(() => Field<string>(box, "msgbox_text"));
                On(() => box.Close());
                end();
                // Disposed only after end(), once a's handler has left the box.
                Dispose(box);
                return text;
            }

            /// <summary>Clicks Start; returns the Connect dialog and, in end, the wait for the click's handler.</summary>
            protected NetForm Start(out Action end) {
                // The click handler returns only when the dialog closes, so callers close it
                // before calling end().
                end = Begin(() => Page.btPage.btnApply.PerformClick());
                return Shown<NetForm>(f => true);
            }

            /// <summary>Start, Server, the typed address (and port), OK; waits for the licence state.</summary>
            protected void ConnectToServer(int logins = 1, string port = null) {
                NetForm nf = Start(out Action end);
                On(() => nf.rbtService.PerformClick());
                // The WinNT: scan ends with nothing found; the dialog goes on.
                Until(() => On(() => nf.Text == Dic("connectto")));
                On(() => {
                    if (port != null) Field<TextBox>(nf, "txbxPort").Text = port;
                    nf.cmbPC.Text = "127.0.0.1";
                    nf.AcceptButton.PerformClick();
                });
                end();
                Dispose(nf);
                // Every login adds one "Not Licensed!", so a second connection waits for 2.
                WaitLog("Not Licensed!", logins);
            }
        }

        public class ServerSteps : RunSteps {
            protected override string[] Steps() {
                switch (part) {
                    case 0:
                        c.Click(mf, "recRunMenuItem", true);
                        // Read before connecting, for the before/after pair.
                        string before = On(() => mf.helpStripMenuActivationItem.Enabled.ToString());
                        ConnectToServer();
                        return new[] { On(() => Page.dgvCalls.RowCount.ToString()), before + " " + On(() => mf.helpStripMenuActivationItem.Enabled.ToString()), Log };
                    case 1:
                        Click("btnReloadLists");
                        break;
                    case 2:
                        On(() => Page.btPage.btnApply.PerformClick());
                        break;
                    case 3:
                        // Settings that name another port: the one typed in the dialog is used.
                        On(() => mf.settings.SrvPort = mf.preferenses.lastServerPort = "12009");
                        // The second login in this client, hence 2.
                        ConnectToServer(2, "12002");
                        break;
                    case 4:
                        On(() => Page.btPage.btnClose.PerformClick());
                        return new[] { On(() => mf.TopTabControl.TabPages.Contains(Page.btPage).ToString()) };
                }
                return new string[0];
            }
        }

        public class DeviceAndPortSteps : RunSteps {
            protected override string[] Steps() {
                // The stand-in has one output device.
                mf.settings.deviceToListen = 1;
                c.Click(mf, "recRunMenuItem", true);
                // The saved device 1 does not exist, so the selection falls back to index 0.
                string device = On(() => Field<ComboBox>(Page, "outDevices").SelectedIndex.ToString());
                // "12oo2" holds letters, so it is no port number.
                mf.preferenses.lastServerPort = "12oo2";
                NetForm nf = Start(out Action end);
                On(() => nf.rbtService.PerformClick());
                Until(() => On(() => nf.Text == Dic("connectto")));
                On(() => Field<Button>(nf, "btnCancel").PerformClick());
                end();
                Dispose(nf);
                // Tag still "start": the cancelled dialog left the client unconnected.
                return new[] { device, On(() => (string)Page.btPage.btnApply.Tag) };
            }
        }

        public class ClosedSteps : RunSteps {
            protected override string[] Steps() {
                c.Click(mf, "recRunMenuItem", true);
                ConnectToServer();
                // Fed to the receiver directly, as if read from the connection.
                Page.messReceiver.ProcessMessage(null, "<message><ConnectionState>Message: SERVERCLOSED</ConnectionState></message>", null, false);
                return new[] { On(() => (string)Page.btPage.btnApply.Tag) };
            }
        }

        public class CallSteps : RunSteps {
            protected override string[] Steps() {
                c.Click(mf, "recRunMenuItem", true);
                ConnectToServer();
                var shown = new List<string>();
                using (var call = new SipCall(42200)) {
                    call.Connect();
                    Until(() => Cell(0, "Status") == "Connected");
                    shown.Add(string.Join("|", new[] { "CallerIP", "CallerIDr", "CalleeID", "CallDir" }.Select(n => Cell(0, n))));
                    shown.Add((Cell(0, "UniqueID") != "" && Cell(0, "AudioFile") != "").ToString());
                    // The service's CallInProgress (its recording has begun) keeps the row.
                    call.Talk(20);
                    Until(() => Cell(0, "Status") == "Ringing(In Progress)");
                    shown.Add((Cell(0, "UniqueID") != "").ToString());
                    call.Hangup();
                    Until(() => Cell(0, "Status") == "Idle" && Cell(0, "UniqueID") == "");
                    WaitLog("Records: ");
                }
                // A new page reads the widths back.
                On(() => Page.dgvCalls.Columns["Status"].Width = 150);
                // Closing the page saves the widths that the reopened page reads.
                On(() => Page.btPage.btnClose.PerformClick());
                c.Click(mf, "recRunMenuItem", true);
                shown.Add(On(() => Page.dgvCalls.Columns["Status"].Width.ToString()));
                return shown.ToArray();
            }
        }

        public class ListenSteps : RunSteps {
            protected override string[] Steps() {
                c.Click(mf, "recRunMenuItem", true);
                ConnectToServer();
                using (var call = new SipCall(42300))
                using (var net = new Loopback()) {
                    call.Connect();
                    // The call's first RTP begins its recording (In Progress); then Play.
                    net.SendRtp(42300, 42302, 0, 0xFF, 1, 1);
                    Until(() => Cell(0, "Status") == "Ringing(In Progress)");
                    On(() => {
                        Field<ComboBox>(Page, "cmbListenedChannel").SelectedIndex = 0;
                        // To (50) is the caller's volume and From (25) the callee's, the half and
                        // quarter asserted in the test.
                        Field<TrackBar>(Page, "trbVolumeTo").Value = 50;
                        Field<TrackBar>(Page, "trbVolumeFrom").Value = 25;
                        // Setting Value from code does not raise TrackBar's Scroll, so the handler
                        // is called by hand.
                        Page.trbVolume_Scroll(null, EventArgs.Empty);
                        Field<Button>(Page, "btnListen").PerformClick();
                    });
                    // "0" is the channel index selected above.
                    WaitLog("Channels are set to listen: 0");
                    // The caller, then the callee, each sent once the other has been played (the
                    // capture hands packets on within its read timeout, up to a second).
                    Func<int> sounding = () => Played(Environment.GetEnvironmentVariable("WINMM_WAVE_FILE")).Count(s => s != 0);
                    net.SendRtp(42300, 42302, 0, 0x80, 25, 1, 1);
                    // The caller's 4000 samples must be played before the callee is sent.
                    Until(() => sounding() >= 4000);
                    net.SendRtp(42302, 42300, 0, 0x00, 25, 2);
                    Until(() => sounding() >= 7500);
                    On(() => Field<Button>(Page, "btnListen").PerformClick());
                    // The second occurrence is the one that stops the listening.
                    WaitLog("Channels are set to listen: ", 2);
                    // A null udpClient means the listening has ended.
                    Until(() => On(() => Field<System.Net.Sockets.UdpClient>(Page, "udpClient") == null));
                    call.Hangup();
                }
                return new string[0];
            }
        }

        public class ServiceSteps : RunSteps {
            public string records;

            protected override string[] Steps() {
                c.Click(mf, "recRunMenuItem", true);
                // The service is first stopped through the page, so the local recorder can start.
                var shown = new List<string> { Box(() => Click("btnStopService")) };

                // Local: the client's own recorder, on the interface of its settings (lo).
                string copy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "records.db");
                File.Copy(records, copy);
                mf.settings.records_path = copy;
                NetForm nf = Start(out Action end);
                On(() => nf.AcceptButton.PerformClick());
                end();
                Dispose(nf);
                Until(() => Page.recorder != null && Page.recorder.Started);
                shown.Add(On(() => Page.dgvCalls.RowCount.ToString()));
                using (var call = new SipCall(42400)) {
                    call.Connect();
                    Until(() => Cell(0, "Status") == "Connected");
                    call.Talk(50);
                    call.Hangup();
                    Until(() => Cell(0, "UniqueID") == "");
                }
                // While the local recorder runs, Start/Disconnect stops it.
                On(() => Page.btPage.btnApply.PerformClick());
                shown.Add((Page.recorder == null).ToString());

                shown.Add(Box(() => Click("btnRunService")));
                // Waits for the restarted service to take clients before connecting to it locally.
                using (var user = new Tests.RecItSvc.Client()) user.Next("PLSLOGIN", 1, 20000);
                nf = Start(out end);
                // The local recorder is refused while the service runs; the box says so.
                shown.Add(Box(() => nf.AcceptButton.PerformClick()));
                On(() => nf.Close());
                end();
                Dispose(nf);
                return shown.ToArray();
            }
        }

        public class RestartSteps : RunSteps {
            protected override string[] Steps() {
                c.Click(mf, "recRunMenuItem", true);
                ConnectToServer();
                c.Click(mf, "recSettingsMenuItem", true);
                // As the settings page's Apply to server sends them: the settings, then the trunk bindings.
                On(() => {
                    SettingsRecordersUI.SendMess(mf, true, null, new[] { "NEW_SETTINGS", "B64VALUE" },
                        new[] { DateTime.Now.ToString(), global::BradaTro.Serialization.BinaryObjectSerialization.Serialization(mf.settings) }, null, null);
                    SettingsRecordersUI.SendMess(mf, true, null, new[] { "TRUNKS" }, new[] { "NEWFILE" }, null, null);
                });
                WaitLog("Server is ready to restart.");
                // A restart takes longer, hence the 20000 ms.
                WaitLog("Reconnecting to network recorder at 127.0.0.1", 1, 20000);
                // The first occurrence came with the first connection; the second follows the
                // reconnect.
                WaitLog("Actual settings received from server!", 2);
                return new[] { On(() => (string)Page.btPage.btnApply.Tag) };
            }
        }
    }
}
