using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using global::RecIt;
using Xunit;

namespace Tests.RecIt {
    /// <summary>The phone and trunk bindings grids and the NIC list of the Recorder Settings page.</summary>
    public class BindingsTests {
        [Fact]
        public void TheGridsImportCsvAddDeleteValidateAndKeepTheirBnsFiles() {
            using (var client = ClientSide.Start(false)) {
                // client.dir is the client's program folder, so these are the files the steps open
                // as BaseDirectory + name. Each line is extension;MAC.
                File.WriteAllText(Path.Combine(client.dir, "phones.csv"), "101;00aabbccdd01\n102;00aabbccdd02\n");
                File.WriteAllText(Path.Combine(client.dir, "trunks.csv"), "201;5550101\n");
                // False: the dash in a trunk number is refused. Phone 101 is removed, the
                // remaining rows are renumbered from 1, and the MAC typed with colons and capitals
                // is kept as 00aabbccdd03.
                Assert.Equal(new[] { "False", "1 102 00aabbccdd02|2 103 00aabbccdd03", "1 201 5550101|2 203 5550103" }, client.Run(c => new GridSteps().Run(c)));
                // A .bns file holds extension;MAC per line, without the number column; \r is
                // dropped so either line end passes.
                Assert.Equal("102;00aabbccdd02\n103;00aabbccdd03\n", File.ReadAllText(Path.Combine(client.dir, "settingsipPhones.bns")).Replace("\r", ""));
                Assert.Equal("201;5550101\n203;5550103\n", File.ReadAllText(Path.Combine(client.dir, "settingstrunks.bns")).Replace("\r", ""));
            }
        }

        public class GridSteps : ClientSide {
            protected override string[] Steps() {
                c.Click(mf, "recSettingsMenuItem", true);
                VoIPsettingsUI editor = mf.recSettUI.voipRecorderUI;
                MgcpToMacControl phones = editor.mgcpControl;
                TrunksToSipControl trunks = editor.trunkControl;
                // In the client's domain this is the client's copy folder.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                Modal(() => phones.btnImportFromCsv.PerformClick(), FileName(dir + "phones.csv"));
                Modal(() => trunks.btnImportTrunksFromCsv.PerformClick(), FileName(dir + "trunks.csv"));
                On(() => {
                    phones.btnAddPhoneBinding.PerformClick();
                    // Row 2 is the added one, after the two imported rows.
                    phones.dgvMgcpBindings.Rows[2].Cells[1].Value = "103";
                    phones.dgvMgcpBindings.Rows[2].Cells[2].Value = "00:AA:BB:CC:DD:03";
                    // Remove deletes the row of the current cell, here 101.
                    phones.dgvMgcpBindings.CurrentCell = phones.dgvMgcpBindings.Rows[0].Cells[1];
                    phones.btnRemovePhoneBinding.PerformClick();
                    trunks.btnAddTrunkBinding.PerformClick();
                    trunks.dgvTrunkBindings.Rows[1].Cells[1].Value = "203";
                    trunks.dgvTrunkBindings.Rows[1].Cells[2].Value = "555-0103";
                });
                // A trunk number with a dash is wrong.
                bool correct = true;
                // The check's message box must be answered, or the call would not return; correct
                // keeps its result.
                Modal(() => correct = editor.ChecKSettingsCorrect(), Press("OK"));
                On(() => trunks.dgvTrunkBindings.Rows[1].Cells[2].Value = "5550103");
                // No answers: any dialog on saving fails the test.
                Modal(() => Field<ToolStripItem>(mf.recSettUI, "saveToolStripButton").PerformClick());

                // Opened again, the page reads the .bns files saved beside the settings file.
                Modal(() => Field<ToolStripItem>(mf.recSettUI, "closeStripButton").PerformClick());
                c.Click(mf, "recSettingsMenuItem", true);
                editor = mf.recSettUI.voipRecorderUI;
                string Rows(DataGridView g) => string.Join("|", g.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                return new[] { correct.ToString(), On(() => Rows(editor.mgcpControl.dgvMgcpBindings)), On(() => Rows(editor.trunkControl.dgvTrunkBindings)) };
            }
        }

        [Fact]
        public void ABnsLineWithoutTheSeparatorLeavesNoEmptyRowAndAnEmptyCellIsNoRightBinding() {
            using (var client = ClientSide.Start(false)) {
                // "102" and "202" have no ';' and must give no row, empty or not.
                File.WriteAllText(Path.Combine(client.dir, "settingsipPhones.bns"), "101;00aabbccdd01\n102\n");
                File.WriteAllText(Path.Combine(client.dir, "settingstrunks.bns"), "201;5550101\n202\n");
                Assert.Equal(new[] { "1 101 00aabbccdd01", "1 201 5550101", "False False" }, client.Run(c => new BadLineSteps().Run(c)));
            }
        }

        public class BadLineSteps : ClientSide {
            protected override string[] Steps() {
                c.Click(mf, "recSettingsMenuItem", true);
                MgcpToMacControl phones = mf.recSettUI.voipRecorderUI.mgcpControl;
                TrunksToSipControl trunks = mf.recSettUI.voipRecorderUI.trunkControl;
                string Rows(DataGridView g) => string.Join("|", g.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                string[] shown = { On(() => Rows(phones.dgvMgcpBindings)), On(() => Rows(trunks.dgvTrunkBindings)) };
                // Rows added, a cell of each left empty.
                On(() => {
                    phones.btnAddPhoneBinding.PerformClick();
                    trunks.btnAddTrunkBinding.PerformClick();
                    // The phone's MAC cell and the trunk's extension cell are emptied; both checks
                    // must then be false.
                    phones.dgvMgcpBindings.Rows[1].Cells[2].Value = trunks.dgvTrunkBindings.Rows[1].Cells[1].Value = null;
                });
                return shown.Concat(new[] { On(() => phones.CheckMacs() + " " + trunks.CheckExtsOrSip()) }).ToArray();
            }
        }

        [Fact]
        public void SaveWritesAPhoneWithoutExtensionAndSaysWhenABnsFileCannotBeWritten() {
            using (var client = ClientSide.Start(false)) {
                // A folder where the trunks' file belongs.
                Directory.CreateDirectory(Path.Combine(client.dir, "settingstrunks.bns"));
                string[] shown = client.Run(c => new SaveSteps().Run(c));
                Assert.Contains("settingstrunks.bns", shown[0]);
                // A phone row with no extension is written with nothing before the ';'.
                Assert.Equal(";00aabbccdd03\n", shown[1].Replace("\r", ""));
                Assert.Contains("settingsipPhones.bns", shown[2]);
            }
        }

        public class SaveSteps : ClientSide {
            protected override string[] Steps() {
                c.Click(mf, "recSettingsMenuItem", true);
                MgcpToMacControl phones = mf.recSettUI.voipRecorderUI.mgcpControl;
                On(() => {
                    phones.btnAddPhoneBinding.PerformClick();
                    phones.dgvMgcpBindings.Rows[0].Cells[2].Value = "00aabbccdd03";
                });
                var shown = new string[3];
                Action save = () => Field<ToolStripItem>(mf.recSettUI, "saveToolStripButton").PerformClick();
                // The message box's text is read before OK is pressed.
                Modal(save, Press("OK", f => shown[0] = Field<string>(f, "msgbox_text")));
                string phonesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settingsipPhones.bns");
                shown[1] = File.ReadAllText(phonesFile);
                // Now the phones' file is the one that cannot be written.
                File.Delete(phonesFile);
                // Swap: now the phones' path is a folder and the trunks' one is free, so only the
                // phones' file fails.
                Directory.CreateDirectory(phonesFile);
                Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settingstrunks.bns"));
                Modal(save, Press("OK", f => shown[2] = Field<string>(f, "msgbox_text")));
                return shown;
            }
        }

        [Fact]
        public void TheNicListsApplyWithoutAChoiceKeepsTheEditorsInterface() {
            using (var client = ClientSide.Start(false))
                Assert.Equal(new[] { "1", "1" }, client.Run(c => new NoNicSteps().Run(c)));
        }

        public class NoNicSteps : ClientSide {
            protected override string[] Steps() {
                c.Click(mf, "recSettingsMenuItem", true);
                ComboBox nic = mf.recSettUI.voipRecorderUI.cmbNIC;
                string before = On(() => nic.SelectedIndex.ToString());
                // Apply with no line selected leaves the index as it was.
                Modal(() => Click(nic), Press("Apply"));
                return new[] { before, On(() => nic.SelectedIndex.ToString()) };
            }
        }

        [Fact]
        public void TheNicListShowsTheCaptureInterfacesAndWritesTheChoiceIntoTheEditor() {
            using (var client = ClientSide.Start(false)) {
                string[] shown = client.Run(c => new NicSteps().Run(c));
                // The loopback interface, chosen in the list, is the one the editor shows and saves.
                int lo = Array.FindIndex(shown, l => l.Contains("IP: 127.0.0.1")) - 1;
                Assert.True(lo >= 0, string.Join("\n", shown));
                Assert.Equal("lo", shown[0]);
                // Read from the file the save wrote, not from the client's memory.
                var saved = new global::SIP_Recorder.CfgManager(Path.Combine(client.dir, "settings.xml"));
                saved.DeserializeSettings();
                Assert.Equal(lo, saved.settings.nicIndex);
            }
        }

        public class NicSteps : ClientSide {
            protected override string[] Steps() {
                c.Click(mf, "recSettingsMenuItem", true);
                VoIPsettingsUI editor = mf.recSettUI.voipRecorderUI;
                string[] listed = null;
                // A click on the interface box opens the list; Apply takes the selected line.
                Modal(() => Click(editor.cmbNIC),
                    f => {
                        ListBox list = All(f).OfType<ListBox>().First();
                        listed = list.Items.Cast<string>().ToArray();
                        list.SelectedIndex = Array.FindIndex(listed, l => l.Contains("IP: 127.0.0.1"));
                        Press("Apply")(f);
                    });
                Modal(() => Field<ToolStripItem>(mf.recSettUI, "saveToolStripButton").PerformClick());
                // The third space-separated word of the box's text is the interface name.
                return new[] { On(() => editor.cmbNIC.Text.Split(' ')[2]) }.Concat(listed).ToArray();
            }
        }
    }
}
