using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using global::RecIt;
using Xunit;

namespace Tests.RecIt {
    /// <summary>The Users page (View, Users) and the user dialog.</summary>
    public class UsersTests {
        [Fact]
        public void UsersAddedEditedAndDeletedAreSavedAndAppliedAndTheNewOneLogsIn() {
            using (var svc = new global::Tests.RecItSvc.Service())
            using (var client = ClientSide.Start(true)) {
                svc.Start();
                // Rows are joined with "|", each as name and email trimmed, so Admin with no email
                // reads "Admin". Temp is gone, and Operator carries the email from its edit.
                Assert.Equal("Admin|Operator op@example.com", client.Run(c => new UserSteps().Run(c))[0]);
                // Connected, the page edits the service's settings, kept beside the program.
                string saved = File.ReadAllText(Path.Combine(client.dir, "currentserversettings.xml"));
                Assert.Contains("<Login>op</Login>", saved);
                Assert.Contains("<Email1>op@example.com</Email1>", saved);
                Assert.Contains("<smtpServer>127.0.0.1</smtpServer>", saved);
                // Temp was deleted before the save, so no trace of it may reach the file.
                Assert.DoesNotContain("Temp", saved);
                Assert.Contains("<sendEmailErrorNotifications>true</sendEmailErrorNotifications>", saved);
                Assert.Contains("<UseNextTime>true</UseNextTime>", File.ReadAllText(Path.Combine(client.dir, "logsettings.xml")));
                // USERS_SETTINGS: the new user logs in to the service.
                ClientSide.Until(() => svc.Settings?.usersMailList.Any(u => u.Login == "op") == true);
                using (var op = new global::Tests.RecItSvc.Client()) {
                    op.Login("op!pw");
                    Assert.Equal("APPROVED", op.Next("LOGINRESULT")["message"]["LOGINRESULT"].InnerText);
                }
            }
        }

        public class UserSteps : ClientSide {
            Action<Form> Fill(string name, string login, string email) => f => {
                Field<TextBox>(f, "txbxUserName").Text = name;
                Field<TextBox>(f, "txbxUserLogin").Text = login;
                Field<TextBox>(f, "txbxUserPsw").Text = "pw";
                Field<TextBox>(f, "txbxUserEmail1").Text = email;
                Field<CheckBox>(f, "chbxUserListenChannels").Checked = true;
                // What leaving the boxes does: their values go to the user.
                f.ValidateChildren();
                Press("Apply")(f);
            };

            protected override string[] Steps() {
                Connect();
                c.Click(mf, "usersMenuItem", true);
                UsersUI_Controls users = mf.usersUI.usersUiControls;
                DataGridView grid = users.dgvUsers;
                ToolStripItemCollection menu = grid.ContextMenuStrip.Items;
                // Edit and delete act on the selected row, so ClearSelection first leaves only the
                // named row selected. First throws if no row has that name.
                void Select(string name) => On(() => {
                    grid.ClearSelection();
                    DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == name);
                    row.Selected = true;
                    grid.CurrentCell = row.Cells["Name"];
                });

                // The context menu is used by position: 0 adds, 1 edits and 2 deletes. Reordering
                // its items changes what these steps do.
                Modal(() => Field<ToolStripItem>(users, "tsmiAddUser").PerformClick(), Fill("Operator", "op", ""));
                Modal(() => menu[0].PerformClick(), Fill("Temp", "temp", ""));
                Select("Operator");
                Modal(() => menu[1].PerformClick(), Fill("Operator", "op", "op@example.com"));
                Select("Temp");
                Modal(() => menu[2].PerformClick(), Press("Yes"));
                On(() => users.txbxSmtpHost.Text = "127.0.0.1");
                On(() => users.chbxSendNotifications.Checked = users.chbxUseNextTime.Checked = true);
                // Saving writes currentserversettings.xml beside the program. The apply after it
                // sends the settings on to the service.
                Modal(() => Field<ToolStripItem>(mf.usersUI, "saveToolStripButton").PerformClick());
                Modal(() => mf.usersUI.applyToServerStripButton.PerformClick());
                return new[] { On(() => string.Join("|", grid.Rows.Cast<DataGridViewRow>().Select(r => (r.Cells["Name"].Value + " " + r.Cells["Email1"].Value).Trim()))) };
            }
        }
    }
}
