using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RecIt;
using LoginForm = RecIt.LoginForm.LoginForm;

namespace Tests.RecIt {
    /// <summary>
    /// The steps of a test on the client's main window, run in the client's application domain
    /// (see Client): <c>client.Run(c => new XSteps().Run(c))</c>. They answer the modal dialogs the
    /// windows open.
    /// </summary>
    public abstract class ClientSide {
        protected ClientProgram c;
        protected MainForm mf;

        /// <summary>
        /// The client logged in as Admin to the service on 127.0.0.1 (or as consolemode, without
        /// it), with the settings file it ships (those of the service: 127.0.0.1:12002).
        /// </summary>
        internal static Client Start(bool service) =>
            new Client(Client.Stored(RecItSvc.Service.Port, service ? "Admin" : "consolemode", service ? "Admin" : ""));

        public string[] Run(ClientProgram c) {
            this.c = c;
            c.Click(c.Window<LoginForm>(), "btnApply");
            mf = c.Window<MainForm>();
            Until(() => !c.IsShown<LoginForm>());
            return Steps();
        }

        protected abstract string[] Steps();

        public static void Until(Func<bool> condition, int ms = 15000) {
            if (!ClientProgram.Wait(condition, ms)) throw new TimeoutException("waited in vain");
        }

        protected T On<T>(Func<T> f) => c.On(mf, f);
        protected void On(Action a) => c.On(mf, () => { a(); return 0; });
        protected T Field<T>(object o, string name) => c.Field<T>(o, name);

        /// <summary>Starts a on the window's thread; the action returned waits until a has ended.</summary>
        protected Action Begin(Action a) {
            Exception error = null;
            bool done = false;
            mf.BeginInvoke((Action)(() => {
                try { a(); } catch (Exception e) { error = e; }
                done = true;
            }));
            return () => {
                Until(() => done, 30000);
                if (error != null) throw new Exception("failed: " + error);
            };
        }

        /// <summary>
        /// Runs a on the window's thread; answers each modal dialog it opens, or that a reply of the
        /// service opens on another thread, with the next of answers. A dialog beyond them, one that
        /// an answer opens too, fails the test with its texts.
        /// </summary>
        protected void Modal(Action a, params Action<Form>[] answers) {
            var seen = new HashSet<Form>();
            bool done = false;
            Exception failed = null;
            Action end = Begin(() => { try { a(); } finally { done = true; } });
            int next = 0;
            Until(() => {
                if (failed != null) throw new Exception("answer failed: " + failed);
                Form dialog = On(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != mf && f.Modal && f.Visible && !seen.Contains(f)));
                if (dialog != null) {
                    if (next == answers.Length) throw new Exception("unexpected dialog: " + On(() => dialog.Text + "|" +
                        (dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) ?? Texts(dialog))));
                    seen.Add(dialog);
                    Action<Form> answer = answers[next++];
                    // Not Invoke: an answer whose dialog opens another would not return.
                    dialog.BeginInvoke((Action)(() => { try { answer(dialog); } catch (Exception e) { failed = e; } }));
                }
                return next == answers.Length && done;
            }, 30000);
            end();
            // The dialogs the program leaves undisposed (message boxes, file dialogs): Mono's finalizer
            // of one lays out the window that owned it, which is gone when the domain is unloaded.
            foreach (Form f in seen)
                Dispose(f);
        }

        protected void Dispose(Form f) => On(() => { if (!f.IsDisposed) f.Dispose(); });

        /// <summary>Waits until a window of type T is shown.</summary>
        protected T Shown<T>(Func<T, bool> which) where T : Form {
            T form = null;
            Until(() => (form = On(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && which(f)))) != null);
            return form;
        }

        /// <summary>The texts of a dialog's controls.</summary>
        public static string Texts(Control c) => string.Join("|", c.Controls.Cast<Control>().Select(x => x.Text + Texts(x)));

        public static Action<Form> Press(string text, Action<Form> check = null) => f => {
            check?.Invoke(f);
            All(f).OfType<Button>().First(b => b.Text == text).PerformClick();
        };

        /// <summary>
        /// Types a path into a file dialog and presses its Open or Save button, from the Personal
        /// folder: the folder Mono's dialog remembers (~/.mono/mwf_config) may not exist.
        /// </summary>
        public static Action<Form> FileName(string path) => f => {
            Click(All(f).First(c => c.Text == "Personal"));
            All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("*")).Text = path;
            All(f).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        };

        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>A click on a control (what a mouse click raises).</summary>
        protected static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });

        /// <summary>Opens the run page and connects it to the service on 127.0.0.1, as its Connect dialog does; waits for the licence state.</summary>
        protected void Connect() {
            c.Click(mf, "recRunMenuItem", true);
            On(() => mf.recRun.GetType().GetMethod("SetupClient", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mf.recRun, new object[] { "127.0.0.1" }));
            Until(() => On(() => mf.helpStripMenuActivationItem.Enabled));
        }
    }
}
