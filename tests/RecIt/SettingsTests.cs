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
            using (var client = new ClientDomain()) {
                Assert.Equal(new[] { "15500", "16000", "15500", "16000" }, client.Run<FileSteps>());
                string other = client.File("other.xml");
                Assert.Contains("<SrvPort>16000</SrvPort>", other);
                Assert.Contains("<max_days>30</max_days>", other);
                Assert.Equal(Path.Combine(client.dir, "other.xml"), File.ReadAllLines(Path.Combine(client.dir, "recent.txt"))[0]);
            }
        }

        public class FileSteps : ClientSide {
            protected override string[] Steps(string[] args) {
                Start();
                Menu("View", "Recorder Settings");
                SettingsRecordersUI page = mf.recSettUI;
                VoIPsettingsUI editor = page.voipRecorderUI;
                TextBox port = Field<TextBox>(editor, "txbSrvPort");
                void Click(string button) => Field<ToolStripItem>(page, button).PerformClick();
                bool PageShown() => On(() => mf.TopTabControl.TabPages.Contains(page.btPage));
                // The editor shows the settings beside the program.
                string shown = On(() => port.Text);

                // An edit is unsaved: Close asks, and Cancel keeps the page.
                On(() => port.Text = "16000");
                Modal(() => Click("closeStripButton"), Press("Cancel"));
                Assert.True(PageShown());
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                Modal(() => Click("saveasToolStripButton"), FileName(dir + "other.xml"));
                string saved = On(() => port.Text);
                // Saved: Close asks nothing.
                Modal(() => Click("closeStripButton"));
                Assert.False(PageShown());

                Menu("View", "Recorder Settings");
                page = mf.recSettUI;
                editor = page.voipRecorderUI;
                port = Field<TextBox>(editor, "txbSrvPort");
                Modal(() => Click("openToolStripButton"), FileName(dir + "settings.xml"));
                string opened = On(() => port.Text);
                // The recent list: the settings file saved before.
                On(() => Field<ToolStripMenuItem>(page, "tsmiRecentSettings").DropDownItems.Cast<ToolStripItem>().First(i => i.Text.EndsWith("other.xml")).PerformClick());
                string recent = On(() => port.Text);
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
