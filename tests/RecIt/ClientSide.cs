using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BradaTro.Serialization;
using RecIt;
using SIP_Recorder;

namespace Tests.RecIt {
    /// <summary>
    /// An application domain whose program folder is a copy of the build (the client writes
    /// recent.txt, the .bns files and more beside itself, and makes that folder the current one).
    /// Run creates a T there and returns what its Run returns. Needs an X display (DISPLAY).
    /// </summary>
    sealed class ClientDomain : IDisposable {
        public readonly string dir = TestSupport.NewFolder();
        readonly AppDomain domain;
        readonly string cwd = Environment.CurrentDirectory;

        public ClientDomain() {
            string from = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
                string name = file.Substring(from.Length);
                if (new[] { "recent.txt", "logsettings.xml", "preferences.pfs", "currentserversettings.xml" }.Contains(name) || name.EndsWith(".bns")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
                System.IO.File.Copy(file, Path.Combine(dir, name));
            }
            domain = AppDomain.CreateDomain("RecIt", null, new AppDomainSetup { ApplicationBase = dir + "/" });
        }

        public string File(string name) => System.IO.File.ReadAllText(Path.Combine(dir, name));

        public string[] Run<T>(params string[] args) where T : ClientSide =>
            ((T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName)).Run(args);

        public void Dispose() {
            Environment.CurrentDirectory = cwd;
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// The client's main window, as Program opens it after a login, on a thread of its own; the
    /// steps of a test run in Run and drive the windows on that thread.
    /// </summary>
    public abstract class ClientSide : MarshalByRefObject {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        protected MainForm mf;
        Thread ui;

        public string[] Run(string[] args) {
            try { return Steps(args); }
            finally { Close(); }
        }

        protected abstract string[] Steps(string[] args);

        /// <summary>Opens the main window for a user with the given rights (the login's RIGHTS).</summary>
        protected void Start(bool editConfig = true, bool addUser = true) {
            // As `mono RecIt.exe` is started, in its folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // What the login dialog leaves.
            ObjectToXmlSerialization.SerializeObjSettings("logsettings.xml", new global::RecIt.LoginForm.LoginSettings { Locale = "en", ServerIP = "127.0.0.1", Port = "15500", Login = "Admin", Password = "Admin" });
            var user = new User { Name = "Admin", Login = "Admin", Password = "Admin", _EditConfig = editConfig, _AddUser = addUser };
            ui = new Thread(() => {
                mf = new MainForm(new[] { BinaryObjectSerialization.Serialization(user) });
                Application.Run(mf);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Until(() => mf != null && mf.IsHandleCreated && mf.Visible);
        }

        void Close() {
            if (mf != null && ui.IsAlive) {
                foreach (Form f in On(() => Application.OpenForms.Cast<Form>().Where(f => f != mf).ToArray()))
                    On(() => f.Close());
                On(() => mf.Close());
                ui.Join(15000);
            }
        }

        public static void Until(Func<bool> condition, int ms = 15000) {
            var sw = Stopwatch.StartNew();
            while (!condition())
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited in vain");
                else Thread.Sleep(50);
        }

        protected T On<T>(Func<T> f) => (T)mf.Invoke(f);
        protected void On(Action a) => mf.Invoke(a);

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
        /// service opens on another thread, with the next of answers.
        /// </summary>
        protected void Modal(Action a, params Action<Form>[] answers) {
            var seen = new HashSet<Form>();
            Action end = Begin(a);
            int next = 0;
            Until(() => {
                Form dialog = On(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !seen.Contains(f)));
                if (dialog != null) {
                    if (next == answers.Length) throw new Exception("unexpected dialog: " + On(() => Texts(dialog)));
                    seen.Add(dialog);
                    dialog.Invoke((Action)(() => answers[next++](dialog)));
                }
                return next == answers.Length;
            }, 30000);
            end();
        }

        /// <summary>Waits until a window of type T is shown.</summary>
        protected T Shown<T>(Func<T, bool> which = null) where T : Form {
            T form = null;
            Until(() => (form = On(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f))))) != null);
            return form;
        }

        /// <summary>The texts of a dialog's controls.</summary>
        public static string Texts(Control c) => string.Join("|", c.Controls.Cast<Control>().Select(x => x.Text + Texts(x)));

        public static Action<Form> Press(string text, Action<Form> check = null) => f => {
            check?.Invoke(f);
            All(f).OfType<Button>().First(b => b.Text == text).PerformClick();
        };

        /// <summary>Types a path into a file dialog and presses its Open or Save button.</summary>
        public static Action<Form> FileName(string path) => f => {
            All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("*")).Text = path;
            All(f).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        };

        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>Clicks an item of the main menu, e.g. Menu("View", "Users").</summary>
        protected void Menu(string menu, string item) => On(() => MenuItem(menu, item).PerformClick());

        protected ToolStripItem MenuItem(string menu, string item) => mf.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(i => i.Text == menu)
            .DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item);

        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        protected static void Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

        /// <summary>Opens the run page and connects it to the service on 127.0.0.1, as its Connect dialog does; waits for the licence state.</summary>
        protected void Connect() {
            Menu("View", "Recorder Run");
            On(() => Call(mf.recRun, "SetupClient", "127.0.0.1"));
            Until(() => On(() => mf.helpStripMenuActivationItem.Enabled));
        }
    }
}
