using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using global::RecIt;
using Service = Tests.RecItSvc.Service;
using SipCall = Tests.RecItSvc.SipCall;
using Xunit;

namespace Tests.RecIt {
    public class RecorderRunPageTests : IDisposable {
        Service svc;
        RecItClient client;

        public void Dispose() {
            client?.Dispose();
            svc?.Dispose();
        }

        [Fact]
        public void ServerLogsInShowsTheLicenceReloadsListsAndDisconnectAndCloseSayGoodbye() {
            svc = new Service().Start();
            client = new RecItClient();
            client.ConnectToServer();
            client.WaitLog("Started at NIC: 1");
            Assert.Equal(4, client.On(() => client.Run.dgvCalls.RowCount));
            Assert.True(client.On(() => client.mf.helpStripMenuActivationItem.Enabled));
            Assert.Contains("RecIt Application", svc.Command("get users"));

            File.WriteAllText(Path.Combine(svc.dir, "bl.txt"), "666\n");
            client.Click("btnReloadLists");
            RecItClient.Until(() => svc.Command("get bl").Contains("666"), "the reloaded list");

            // Disconnect, then a new connection that the page's Close ends.
            client.On(() => client.Run.btPage.btnApply.PerformClick());
            RecItClient.Until(() => !svc.Command("get users").Contains("RecIt Application"), "CLIENTCLOSED on Disconnect");
            Assert.Null(client.Run.tcpClient);
            client.ConnectToServer(2);
            Assert.Contains("RecIt Application", svc.Command("get users"));
            client.On(() => client.Run.btPage.btnClose.PerformClick());
            RecItClient.Until(() => !svc.Command("get users").Contains("RecIt Application"), "CLIENTCLOSED on Close");
            Assert.False(client.On(() => client.mf.TopTabControl.TabPages.Contains(client.Run.btPage)));
        }

        string Cell(int row, string column) => client.On(() => (string)client.Run.dgvCalls.Rows[row].Cells[column].Value ?? "");

        [Fact]
        public void LiveCallsFillAndClearTheRowsAndTheColumnWidthsStay() {
            svc = new Service(s => s.PBX_IP = "127.0.0.1").Start();
            client = new RecItClient();
            client.ConnectToServer();
            using (var call = new SipCall(42200)) {
                call.Connect();
                RecItClient.Until(() => Cell(0, "Status") == "Connected", "the connected call's row");
                Assert.Contains("sip:101@127.0.0.1", Cell(0, "CallerIDr"));
                Assert.Contains("sip:201@127.0.0.1", Cell(0, "CalleeID"));
                Assert.StartsWith("127.0.0.1", Cell(0, "CallerIP"));
                Assert.NotEmpty(Cell(0, "UniqueID"));
                Assert.NotEmpty(Cell(0, "AudioFile"));
                Assert.NotEqual("Undefined", Cell(0, "CallDir"));
                // The service's CallInProgress (the recording has begun) keeps the row.
                call.Talk(20);
                RecItClient.Until(() => Cell(0, "Status") == "Ringing(In Progress)", "the call in progress");
                Assert.NotEmpty(Cell(0, "UniqueID"));
                call.Hangup();
                RecItClient.Until(() => Cell(0, "Status") == "Idle" && Cell(0, "UniqueID") == "", "the row cleared");
                client.WaitLog("Records: ");
            }

            client.On(() => client.Run.dgvCalls.Columns["Status"].Width = 150);
            Assert.Contains("Status:150", File.ReadAllText("dgvcalls.cws"));
            // A new Recorder Run page reads the widths back.
            client.On(() => client.Run.btPage.btnClose.PerformClick());
            client.On(() => client.Menu("textRecorderRunPage").PerformClick());
            Assert.Equal(150, client.On(() => client.Run.dgvCalls.Columns["Status"].Width));
        }

        [Fact]
        public void PlaySendsTheChannelAndTheCallIsHeardEachDirectionAtItsVolumeUntilStop() {
            svc = new Service(s => s.PBX_IP = "127.0.0.1").Start();
            client = new RecItClient();
            client.ConnectToServer();
            using (var call = new SipCall(42300))
            using (var net = new Loopback()) {
                call.Connect();
                // The call's first RTP starts its recording (In Progress); then Play.
                net.SendRtp(42300, 42302, 0, 0xFF, 1, 1);
                RecItClient.Until(() => Cell(0, "Status") == "Ringing(In Progress)", "the call in progress");
                client.On(() => {
                    client.Field<ComboBox>("cmbListenedChannel").SelectedIndex = 0;
                    client.Field<TrackBar>("trbVolumeTo").Value = 50;
                    client.Field<TrackBar>("trbVolumeFrom").Value = 25;
                    client.Run.trbVolume_Scroll(null, EventArgs.Empty);
                    client.Field<Button>("btnListen").PerformClick();
                });
                client.WaitLog("Channels are set to listen: 0");
                // PCMU 0x80 (+32124) from the caller, then 0x00 (-32124) from the callee.
                net.SendRtp(42300, 42302, 0, 0x80, 25, 1, 1);
                Thread.Sleep(1200);
                net.SendRtp(42302, 42300, 0, 0x00, 25, 2);
                Thread.Sleep(1200);
                client.On(() => client.Field<Button>("btnListen").PerformClick());
                client.WaitLog("Channels are set to listen: ", 2);
                RecItClient.Until(() => client.Field<System.Net.Sockets.UdpClient>("udpClient") == null, "the UDP link closed");
                call.Hangup();
            }
            byte[] wav = File.ReadAllBytes(Directory.GetFiles(client.dir, "waveout-*.wav").Single());
            short[] samples = Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();
            Assert.True(samples.Count(s => Math.Abs(s - 16062) <= 2) >= 3000, "the caller at half volume");
            Assert.True(samples.Count(s => Math.Abs(s + 8031) <= 2) >= 3000, "the callee at a quarter");
            Assert.DoesNotContain(samples, s => Math.Abs(s) > 17000);
        }

        [Fact]
        public void RunAndStopServiceStartAndStopItLocalIsRefusedWhileItRunsAndThenRecordsHere() {
            svc = new Service();
            client = new RecItClient();
            string Text(string key) => UseDictionary.TextFromDic(key, client.mf.dic.current_dic);
            Assert.Contains("SUCCESS", client.Sc("create RecItSvc binPath= " + Path.Combine(svc.dir, "RecItSvc.exe")));
            client.Click("btnRunService");
            Assert.Equal(Text("serviceStarted"), client.CloseMessageBox());
            using (var user = new Tests.RecItSvc.Client()) user.Next("PLSLOGIN", 1, 20000);

            NetForm nf = client.Start();
            client.mf.BeginInvoke((Action)(() => nf.AcceptButton.PerformClick()));
            Assert.Equal(Text("serviceAlreadyRun"), client.CloseMessageBox());
            client.On(() => nf.Close());

            client.Click("btnStopService");
            Assert.Equal(Text("serviceStopped"), client.CloseMessageBox());
            Assert.Contains("STOPPED", client.Sc("query RecItSvc"));
            Assert.Contains("finished the work on User Service Stop Request", File.ReadAllText(Path.Combine(client.dir, "sc", "RecItSvc.log")));

            // Local: the client's own recorder, on the interface of its settings (lo).
            File.Copy(client.mf.settings.records_path, Path.Combine(client.dir, "records.db"));
            client.mf.settings.records_path = Path.Combine(client.dir, "records.db");
            nf = client.Start();
            client.On(() => nf.AcceptButton.PerformClick());
            RecItClient.Until(() => client.Run.recorder != null && client.Run.recorder.Started, "the local recorder");
            Assert.Equal(4, client.On(() => client.Run.dgvCalls.RowCount));
            using (var call = new SipCall(42400)) {
                call.Connect();
                RecItClient.Until(() => Cell(0, "Status") == "Connected", "the local call's row");
                call.Talk(50);
                call.Hangup();
                RecItClient.Until(() => Cell(0, "UniqueID") == "", "the row cleared");
            }
            client.On(() => client.Run.btPage.btnApply.PerformClick());
            Assert.Null(client.Run.recorder);
        }

        [Fact]
        public void TheServicesRestartForNewSettingsReconnectsTheClient() {
            svc = new Service();
            client = new RecItClient();
            client.Sc("create RecItSvc binPath= " + Path.Combine(svc.dir, "RecItSvc.exe"));
            client.Sc("start RecItSvc");
            using (var user = new Tests.RecItSvc.Client()) user.Next("PLSLOGIN", 1, 20000);
            client.ConnectToServer();
            client.On(() => client.Menu("textRecordesSettingsPage").PerformClick());
            // As the settings page's Apply to server sends them: the settings, then the trunk bindings.
            client.On(() => {
                SettingsRecordersUI.SendMess(client.mf, true, null, new[] { "NEW_SETTINGS", "B64VALUE" },
                    new[] { DateTime.Now.ToString(), global::BradaTro.Serialization.BinaryObjectSerialization.Serialization(client.mf.settings) }, null, null);
                SettingsRecordersUI.SendMess(client.mf, true, null, new[] { "TRUNKS" }, new[] { "NEWFILE" }, null, null);
            });
            client.WaitLog("Server is ready to restart.");
            client.WaitLog("Reconnecting to network recorder at 127.0.0.1", 1, 20000);
            client.WaitLog("Actual settings received from server!", 2);
            Assert.Equal("disconnect", client.On(() => client.Run.btPage.btnApply.Tag));
        }
    }
}
