using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BradaTro.Serialization;
using global::RecIt;
using SIP_Recorder;
using Xunit;

namespace Tests.RecIt {
    /// <summary>
    /// The client as Program joins it after the login: a MainForm (for a user with every right)
    /// on a UI thread of its own, in the program's folder (here the tests' folder, whose
    /// settings.xml is the service's: port 15500), with the Recorder Run page opened from its
    /// menu. sc.exe keeps its services in a folder of this object's (XDG_CONFIG_HOME).
    /// Files the client leaves in the folder are removed at the end. The program's folder is
    /// given as mono gives it to a program, with its closing '/' (the code appends file names to
    /// it); the test runner's domain lacks that '/', so it is added for the client's time.
    /// </summary>
    sealed class RecItClient : IDisposable {
        static readonly AppDomainSetup domain = (AppDomainSetup)typeof(AppDomain)
            .GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        readonly string[] before = Directory.GetFiles(bin);
        readonly byte[] settingsXml = File.ReadAllBytes(bin + "settings.xml");
        readonly string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public readonly string dir = TestSupport.NewFolder();
        public MainForm mf;
        readonly Thread ui;

        public RecItClient() {
            domain.ApplicationBase = bin;
            Environment.CurrentDirectory = bin;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Environment.SetEnvironmentVariable("WINMM_WAVE_FILE", dir);
            var shown = new ManualResetEventSlim();
            string rights = BinaryObjectSerialization.Serialization(new User { Name = "Admin", Login = "Admin",
                _ListenOnLine = true, _StopRunService = true, _AddUser = true, _EditConfig = true });
            ui = new Thread(() => {
                mf = new MainForm(new[] { rights });
                mf.Shown += (s, e) => shown.Set();
                Application.Run(mf);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(20000));
            On(() => Menu("textRecorderRunPage").PerformClick());
        }

        public RecRunining Run => mf.recRun;

        public T On<T>(Func<T> f) => (T)mf.Invoke(f);
        public void On(Action a) => mf.Invoke(a);

        /// <summary>The View menu's item captioned with the dictionary text of key.</summary>
        public ToolStripMenuItem Menu(string key) =>
            mf.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>())
                .First(i => i.Text == UseDictionary.TextFromDic(key, mf.dic.current_dic));

        /// <summary>A private control of the run page.</summary>
        public T Field<T>(string name) => (T)typeof(RecRunining).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Run);

        public string Log => On(() => Run.rtxLog.Text);

        public static void Until(Func<bool> condition, string what, int ms = 10000) {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms) Thread.Sleep(50);
            Assert.True(condition(), what);
        }

        public void WaitLog(string text, int count = 1, int ms = 10000) {
            var sw = Stopwatch.StartNew();
            while (Count(Log, text) < count && sw.ElapsedMilliseconds < ms) Thread.Sleep(50);
            Assert.True(Count(Log, text) >= count, "no " + text + " in the log:\n" + Log);
        }

        static int Count(string s, string text) => (s.Length - s.Replace(text, "").Length) / text.Length;

        /// <summary>Waits for an open form of the type (a modal dialog) and returns it.</summary>
        public Form WaitForm(string typeName) {
            Form form = null;
            Until(() => (form = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible))) != null, typeName);
            return form;
        }

        /// <summary>Closes the message box that is shown and returns its text.</summary>
        public string CloseMessageBox() {
            Form box = WaitForm("MessageBoxForm");
            return On(() => {
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
                return text;
            });
        }

        /// <summary>Clicks Start and waits for the Connect dialog.</summary>
        public NetForm Start() {
            mf.BeginInvoke((Action)(() => Run.btPage.btnApply.PerformClick()));
            return (NetForm)WaitForm("NetForm");
        }

        /// <summary>Start, Server, the typed address, OK; waits for the login's settings and licence state.</summary>
        public void ConnectToServer(int logins = 1) {
            NetForm nf = Start();
            On(() => nf.rbtService.PerformClick());
            // The WinNT: scan ends with nothing found; the dialog goes on.
            Until(() => On(() => nf.Text == UseDictionary.TextFromDic("connectto", mf.dic.current_dic)), "the scan's end");
            On(() => { nf.cmbPC.Text = "127.0.0.1"; nf.AcceptButton.PerformClick(); });
            WaitLog("Actual settings received from server!", logins);
            WaitLog("Not Licensed!", logins);
        }

        /// <summary>The button of the run page captioned with the dictionary text of key.</summary>
        public void Click(string key) {
            string text = UseDictionary.TextFromDic(key, mf.dic.current_dic);
            mf.BeginInvoke((Action)(() => Run.btPage.Controls.OfType<Button>().First(b => b.Text == text).PerformClick()));
        }

        /// <summary>Runs sc.exe (the service control stand-in) with this client's services.</summary>
        public string Sc(string args) => TestSupport.RunMono(bin + "sc.exe", args, dir).output;

        public void Dispose() {
            if (File.Exists(Path.Combine(dir, "sc", "RecItSvc.pid"))) Sc("stop RecItSvc");
            if (ui.IsAlive) {
                mf.BeginInvoke((Action)(() => mf.Close()));
                ui.Join(20000);
            }
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            domain.ApplicationBase = bin.TrimEnd('/');
            foreach (string file in Directory.GetFiles(bin).Except(before)) File.Delete(file);
            File.WriteAllBytes(bin + "settings.xml", settingsXml);
        }
    }
}
