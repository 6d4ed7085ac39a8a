using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using RecIt;
using Service = Tests.RecItSvc.Service;
using Xunit;
using LoginForm = RecIt.LoginForm.LoginForm;

namespace Tests.RecIt {
    /// <summary>The client's start: the login dialog, then the main window (under X, see Client).</summary>
    public class ClientTests {
        /// <summary>
        /// Binding port 0 lets the system pick an unused port. After Stop nothing listens there, so
        /// a login aimed at it is refused, as if no service were running.
        /// </summary>
        internal static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void StartOpensTheLoginDialogWithItsDefaults() {
            using (var client = new Client()) {
                // Order matters: the five texts as named, then the remember-login check box as
                // "False".
                Assert.Equal(new[] { "English", "127.0.0.1", "12002", "Admin", "Admin", "False" }, client.Run(c => {
                    LoginForm login = c.Window<LoginForm>();
                    return new[] { "cmbxLanguage", "cmbxServer", "cmbxPort", "cmbxLogin", "txbxPassword" }.Select(n => c.Text(login, n))
                        .Concat(new[] { c.On(login, () => c.Field<CheckBox>(login, "chbxUseNextTime").Checked.ToString()) }).ToArray();
                }));
                // Cancel ends the program without the main window.
                Assert.False(client.Run(c => {
                    c.Click(c.Window<LoginForm>(), "btnCancel");
                    return c.IsShown<MainForm>();
                }));
                // Checked only after Run returns, once the dialog's Cancel has been handled.
                Assert.True(client.Ended());
            }
        }

        [Fact]
        public void WithoutAServiceTheDialogShowsTheConnectionError() {
            // Nothing listens on this port, so Apply can only fail to connect.
            using (var client = new Client(Client.Stored(FreePort(), "Admin", "Admin"))) {
                Assert.Equal("CONNECTION ERROR", client.Run(c => {
                    LoginForm login = c.Window<LoginForm>();
                    c.Click(login, "btnApply");
                    // The result label is set after the click returns, so the test polls for it;
                    // the assert below still decides.
                    ClientProgram.Wait(() => c.Text(login, "lblResult") == "CONNECTION ERROR");
                    // "closed" keeps the failure readable if the dialog went away instead of
                    // showing the error.
                    return c.IsShown<LoginForm>() ? c.Text(login, "lblResult") : "closed";
                }));
            }
        }

        [Fact]
        public void ARightLoginOpensTheMainWindowAndClosesTheDialog() {
            // The service is started before the client, so the stored login finds it listening.
            using (new Service().Start())
            using (var client = new Client(Client.Stored(Service.Port, "Admin", "Admin"))) {
                // Login, the _EditConfig right, then whether the login dialog is still shown.
                Assert.Equal("Admin True False", client.Run(c => {
                    c.Click(c.Window<LoginForm>(), "btnApply");
                    MainForm mf = c.Window<MainForm>();
                    // The dialog closes after the main window opens, so its closing is awaited
                    // separately.
                    ClientProgram.Wait(() => !c.IsShown<LoginForm>());
                    return mf.currentUser.Login + " " + mf.userRights._EditConfig + " " + c.IsShown<LoginForm>();
                }));
            }
        }

        [Fact]
        public void AWrongPasswordIsRejectedAndTheDialogStays() {
            using (new Service().Start())
            using (var client = new Client(Client.Stored(Service.Port, "Admin", "nimdA"))) {
                Assert.Equal("LOGIN REJECTED True False", client.Run(c => {
                    LoginForm login = c.Window<LoginForm>();
                    c.Click(login, "btnApply");
                    ClientProgram.Wait(() => c.Text(login, "lblResult") == "LOGIN REJECTED");
                    return c.Text(login, "lblResult") + " " + c.IsShown<LoginForm>() + " " + c.IsShown<MainForm>();
                }));
            }
        }

        [Fact]
        public void AStoredLoginLogsInByItself() {
            using (new Service().Start())
            using (var client = new Client(Client.Stored(Service.Port, "Admin", "Admin", useNextTime: true))) {
                Assert.Equal("Admin", client.Run(c => c.Window<MainForm>().currentUser.Login));
            }
        }

        [Fact]
        public void AStoredConsolemodeLoginOpensTheMainWindowByItself() {
            // No service listens on this port, yet the consolemode login still reaches the main
            // window.
            using (var client = new Client(Client.Stored(FreePort(), "consolemode", "", useNextTime: true)))
                Assert.Equal("consolemode", client.Run(c => c.Window<MainForm>().currentUser.Name));
        }

        [Fact]
        public void SwitchingTheLanguageRelabelsTheDialog() {
            using (var client = new Client()) {
                string[] labels = client.Run(c => {
                    LoginForm login = c.Window<LoginForm>();
                    string[] names = { "lblServer", "lblPrt", "btnApply", "btnCancel" };
                    // Index 1 is the Russian entry, as the first four expected labels show; 0
                    // switches back to English.
                    c.On(login, () => c.Field<ComboBox>(login, "cmbxLanguage").SelectedIndex = 1);
                    string[] ru = names.Select(n => c.Text(login, n)).ToArray();
                    c.On(login, () => c.Field<ComboBox>(login, "cmbxLanguage").SelectedIndex = 0);
                    return ru.Concat(names.Select(n => c.Text(login, n))).ToArray();
                });
                Assert.Equal(new[] { "Сервер", "Порт", "Применить", "Отмена", "Server", "Port", "Apply", "Cancel" }, labels);
            }
        }

        /// <summary>A client whose stored login is consolemode, its main window opened by Apply.</summary>
        static Client Consolemode() {
            // No service is needed: the consolemode login opens the main window without one.
            var client = new Client(Client.Stored(FreePort(), "consolemode", ""));
            bool closed = client.Run(c => {
                c.Click(c.Window<LoginForm>(), "btnApply");
                c.Window<MainForm>();
                return ClientProgram.Wait(() => !c.IsShown<LoginForm>());
            });
            // Disposed here because the assert below throws before any caller's using could take
            // the client.
            if (!closed)
                client.Dispose();
            Assert.True(closed, "the login dialog stayed");
            return client;
        }

        [Fact]
        public void TheLoginConsolemodeOpensTheMainWindowWithoutAServer() {
            using (var client = Consolemode()) {
                Assert.Equal("consolemode False False", client.Run(c => {
                    MainForm mf = c.Window<MainForm>();
                    // consolemode must have none of these four rights.
                    bool anyRight = mf.userRights._ListenOnLine || mf.userRights._EditConfig || mf.userRights._AddUser || mf.userRights._StopRunService;
                    return mf.currentUser.Name + " " + anyRight + " " + c.On(mf, () => mf.helpStripMenuActivationItem.Enabled);
                }));
            }
        }

        [Fact]
        public void TheMainWindowOpensEachPageFromItsMenuOnce() {
            using (var client = Consolemode()) {
                // Each item is clicked twice. Three tabs mean a second click reuses its page, and
                // "Users" shows the last click selects it.
                Assert.Equal(new[] { "RecorderRun", "SettingsRecorders", "Users", "Users" }, client.Run(c => {
                    MainForm mf = c.Window<MainForm>();
                    string[] items = { "recRunMenuItem", "recSettingsMenuItem", "usersMenuItem" };
                    foreach (string item in items.Concat(items))
                        c.Click(mf, item, true);
                    return c.On(mf, () => mf.TopTabControl.TabPages.Cast<ButTabPage>().Select(p => p.bName)
                        .Concat(new[] { ((ButTabPage)mf.TopTabControl.SelectedTab).bName }).ToArray());
                }));
            }
        }

        [Fact]
        public void ClosingTheMainWindowEndsTheProgram() {
            using (var client = Consolemode()) {
                client.Run(c => {
                    MainForm mf = c.Window<MainForm>();
                    c.Click(mf, "recRunMenuItem", true);
                    // What the window's close box does.
                    c.On(mf, () => { mf.Close(); return 0; });
                    // Run needs a result; the value itself is not used.
                    return 0;
                });
                Assert.True(client.Ended());
                // Nothing may be left open once the main window has closed.
                Assert.Equal(0, client.Run(c => Application.OpenForms.Count));
            }
        }
    }
}
