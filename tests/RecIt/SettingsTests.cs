using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using global::RecIt;
using Xunit;

namespace Tests.RecIt {
    /// <summary>The Recorder Settings page (View, Recorder Settings) and its editor.</summary>
    public class SettingsTests {
        [Fact]
        public void OpenRecentSaveSaveAsAndCloseWithTheUnsavedChangesQuestion() {
            using (var client = ClientSide.Start(false)) {
                // The default port, the port saved as other.xml, settings.xml opened again, then
                // other.xml from the recent list.
                Assert.Equal(new[] { "12002", "16000", "12002", "16000" }, client.Run(c => new FileSteps().Run(c)));
                string other = File.ReadAllText(Path.Combine(client.dir, "other.xml"));
                Assert.Contains("<SrvPort>16000</SrvPort>", other);
                // The later Save went to other.xml, the file opened from the recent list.
                Assert.Contains("<max_days>30</max_days>", other);
                Assert.Equal(Path.Combine(client.dir, "other.xml"), File.ReadAllLines(Path.Combine(client.dir, "recent.txt"))[0]);
            }
        }

        [Fact]
        public void GetFromServerFillsTheEditorAndGridsApplyToServerSendsAllAndTheServiceRestarts() {
            using (var svc = new global::Tests.RecItSvc.Service())
            using (var client = ClientSide.Start(true)) {
                File.WriteAllText(Path.Combine(svc.dir, "ipphones.bns"), "101;00aabbccdd01\n");
                File.WriteAllText(Path.Combine(svc.dir, "trunks.bns"), "201;5550100\n");
                // Written in the client's folder; the same 666 must later be found in the
                // service's folder.
                File.WriteAllText(Path.Combine(client.dir, "bl.txt"), "666");
                svc.Start();
                string[] shown = client.Run(c => new ServerSteps().Run(c));
                Assert.Equal("101 00aabbccdd01|201 5550100|12002", shown[0]);
                Assert.Contains("The service found the sent settings incorrect:", shown[1]);
                Assert.Contains("none.db doesn't exist", shown[1]);
                Assert.Equal("Bindings", shown[2]);
                Assert.Equal("Service restart", shown[3]);
                // READY_TO_RESTART, RESTARTNOW: the service ends to be started again.
                Assert.True(svc.process.WaitForExit(15000));
                // Exit code 1 is the asserted result of the restart request.
                Assert.Equal(1, svc.process.ExitCode);
                Assert.Equal(7, svc.Settings.max_days);
                // The phone added in the editor follows the one from the service's file.
                Assert.Equal("101;00aabbccdd01\n102;00aabbccdd02\n", File.ReadAllText(Path.Combine(svc.dir, "ipphones.bns")).Replace("\r", ""));
                Assert.Equal("201;5550100", File.ReadAllText(Path.Combine(svc.dir, "trunks.bns")).Trim());
                Assert.Equal("666", File.ReadAllText(Path.Combine(svc.dir, "bl.txt")).Trim());
                // Twice (the incorrect settings, then the right ones): the bad MAC sent nothing.
                Assert.Equal(2, File.ReadAllText(Path.Combine(svc.dir, "settingsUpdate.txt")).Split(new[] { "start settings update" }, 0).Length - 1);
            }
        }

        [Fact]
        public void ApplyToServerSendsAPhoneWithoutExtension() {
            using (var svc = new global::Tests.RecItSvc.Service())
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                client.Run(c => new NoExtensionSteps().Run(c));
                Assert.True(svc.process.WaitForExit(15000));
                Assert.Equal(";00aabbccdd03", File.ReadAllText(Path.Combine(svc.dir, "ipphones.bns")).Trim());
            }
        }

        public class NoExtensionSteps : ClientSide {
            protected override string[] Steps() {
                Connect();
                c.Click(mf, "recSettingsMenuItem", true);
                SettingsRecordersUI page = mf.recSettUI;
                On(() => {
                    page.voipRecorderUI.mgcpControl.btnAddPhoneBinding.PerformClick();
                    // Cell 1, the extension, is left empty; cell 2 is the MAC.
                    page.voipRecorderUI.mgcpControl.dgvMgcpBindings.Rows[0].Cells[2].Value = "00aabbccdd03";
                });
                Modal(() => page.applyToServerStripButton.PerformClick(), Press("OK"));
                // A null tcpClient means the service has closed the connection for its restart.
                Until(() => On(() => mf.recRun.tcpClient == null));
                return new string[0];
            }
        }

        public class ServerSteps : ClientSide {
            protected override string[] Steps() {
                Connect();
                c.Click(mf, "recSettingsMenuItem", true);
                SettingsRecordersUI page = mf.recSettUI;
                VoIPsettingsUI editor = page.voipRecorderUI;
                DataGridView phones = editor.mgcpControl.dgvMgcpBindings, trunks = editor.trunkControl.dgvTrunkBindings;
                // Cells 1 and 2: extension and MAC.
                string Row(DataGridView g, int i) => g.Rows[i].Cells[1].Value + " " + g.Rows[i].Cells[2].Value;
                var shown = new string[4];

                On(() => page.getFromServerToolStripButton.PerformClick());
                Until(() => On(() => phones.RowCount == 1 && trunks.RowCount == 1));
                shown[0] = On(() => Row(phones, 0) + "|" + Row(trunks, 0) + "|" + Field<TextBox>(editor, "txbSrvPort").Text);

                // The service finds the records database missing.
                TextBox records = Field<TextBox>(editor, "txbRecords_path");
                string path = On(() => records.Text);
                On(() => records.Text = "none.db");
                // Kept so that a new first-row object shows the grid was filled again.
                DataGridViewRow shownRow = On(() => phones.Rows[0]);
                // Two boxes; the second carries the service's error text.
                Modal(() => page.applyToServerStripButton.PerformClick(), Press("OK"), Press("OK", f => shown[1] = Texts(f)));
                // The service's settings and bindings follow: the grids are read again.
                Until(() => On(() => phones.RowCount == 1 && phones.Rows[0] != shownRow));

                On(() => {
                    records.Text = path;
                    Field<NumericUpDown>(editor, "nudMax_days").Value = 7;
                    editor.mgcpControl.btnAddPhoneBinding.PerformClick();
                    phones.Rows[1].Cells[1].Value = "102";
                    // "0G" is no hex digit, so the Bindings box appears and nothing is sent.
                    phones.Rows[1].Cells[2].Value = "00:AA:BB:CC:DD:0G";
                });
                Modal(() => page.applyToServerStripButton.PerformClick(), Press("OK", f => shown[2] = f.Text));
                // Typed with colons, kept in lower case without them.
                On(() => phones.Rows[1].Cells[2].Value = "00:AA:BB:CC:DD:02");
                Modal(() => page.applyToServerStripButton.PerformClick(), Press("OK", f => shown[3] = f.Text));
                // READY_TO_RESTART, RESTARTNOW, and the service closes the connection.
                Until(() => On(() => mf.recRun.tcpClient == null));
                return shown;
            }
        }

        public class FileSteps : ClientSide {
            protected override string[] Steps() {
                c.Click(mf, "recSettingsMenuItem", true);
                SettingsRecordersUI page = mf.recSettUI;
                VoIPsettingsUI editor = page.voipRecorderUI;
                TextBox port = Field<TextBox>(editor, "txbSrvPort");
                // Toolbar items are found by field name, independent of their language.
                void Click(string button) => Field<ToolStripItem>(page, button).PerformClick();
                bool PageShown() => On(() => mf.TopTabControl.TabPages.Contains(page.btPage));
                // The editor shows the settings beside the program.
                string shown = On(() => port.Text);

                // An edit is unsaved: Close asks, and Cancel keeps the page.
                On(() => port.Text = "16000");
                Modal(() => Click("closeStripButton"), Press("Cancel"));
                Assert.True(PageShown());
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // dir is the client's folder, where the test then reads other.xml.
                Modal(() => Click("saveasToolStripButton"), FileName(dir + "other.xml"));
                string saved = On(() => port.Text);
                // Saved: Close asks nothing.
                Modal(() => Click("closeStripButton"));
                Assert.False(PageShown());

                c.Click(mf, "recSettingsMenuItem", true);
                page = mf.recSettUI;
                editor = page.voipRecorderUI;
                port = Field<TextBox>(editor, "txbSrvPort");
                // The settings file beside the program, back to the default port.
                Modal(() => Click("openToolStripButton"), FileName(dir + "settings.xml"));
                string opened = On(() => port.Text);
                // The recent list: the settings file saved before.
                On(() => Field<ToolStripMenuItem>(page, "tsmiRecentSettings").DropDownItems.Cast<ToolStripItem>().First(i => i.Text.EndsWith("other.xml")).PerformClick());
                string recent = On(() => port.Text);
                // This edit goes to other.xml, the file now open.
                On(() => Field<NumericUpDown>(editor, "nudMax_days").Value = 30);
                Modal(() => Click("saveToolStripButton"));
                // An edit, then Close, and OK closes the page without saving.
                On(() => port.Text = "17000");
                Modal(() => Click("closeStripButton"), Press("OK"));
                Assert.False(PageShown());
                return new[] { shown, saved, opened, recent };
            }
        }
    }
}
