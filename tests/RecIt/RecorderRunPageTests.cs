using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using global::RecIt;
using Service = Tests.RecItSvc.Service;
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
            client.WaitLog("Not Licensed!");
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
    }
}
