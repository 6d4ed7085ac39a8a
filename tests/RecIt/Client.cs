using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BradaTro.Serialization;
using LoginSettings = RecIt.LoginForm.LoginSettings;

namespace Tests.RecIt {
    /// <summary>
    /// The client as `mono RecIt.exe` starts it: its Main, in an application domain of its own whose
    /// program folder is a copy of the build (RecIt and its Dictionary.txt), with the login dialog's
    /// stored settings given (logsettings.xml). Needs an X display (DISPLAY). Run hands a function
    /// (one that captures nothing; its argument is passed along) to that domain, where it drives the
    /// windows through a ClientProgram.
    /// </summary>
    sealed class Client : IDisposable {
        public readonly string dir = TestSupport.NewFolder();
        readonly AppDomain domain;
        readonly ClientProgram program;
        // The client moves the process's current folder into its copy, which Dispose deletes.
        readonly string currentDirectory = Environment.CurrentDirectory;

        public Client(LoginSettings stored = null) {
            string from = AppDomain.CurrentDomain.BaseDirectory;
            // The build without the state a run of the client or the service leaves beside it.
            // Native libraries are linked, not copied: a second copy of one this process has loaded
            // already (libsqlite3mc.so, by the tests' own recorders) crashes it.
            foreach (string file in Directory.GetFiles(from).Where(f => !new[] { "logsettings.xml", "recent.txt", "preferences.pfs", "settings.xml" }.Contains(Path.GetFileName(f))))
                if (file.EndsWith(".so")) link(file, Path.Combine(dir, Path.GetFileName(file)));
                else File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // The settings file of the client's own build (here the recorder tests change the one beside them).
            File.Copy(Path.Combine(from.Replace("/tests/bin/", "/004_RecIt/bin/"), "settings.xml"), Path.Combine(dir, "settings.xml"));
            if (stored != null)
                ObjectToXmlSerialization.SerializeObjSettings(Path.Combine(dir, "logsettings.xml"), stored);
            domain = AppDomain.CreateDomain("RecIt", null, new AppDomainSetup { ApplicationBase = dir + Path.DirectorySeparatorChar });
            program = (ClientProgram)domain.CreateInstanceAndUnwrap(typeof(ClientProgram).Assembly.FullName, typeof(ClientProgram).FullName);
            program.Start();
        }

        /// <summary>Login settings as the dialog stores them, for a server on 127.0.0.1.</summary>
        public static LoginSettings Stored(int port, string login, string password, bool useNextTime = false) {
            var s = new LoginSettings { ServerIP = "127.0.0.1", Port = port.ToString(), Login = login, Password = password, UseNextTime = useNextTime };
            s.Languages.AddRange(new[] { "English", "Русский" });
            s.ServerAddresses.Add(s.ServerIP);
            s.ServerPorts.Add(s.Port);
            s.Logins.Add(login);
            return s;
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int link(string from, string to);

        public T Run<T>(Func<ClientProgram, T> f) => program.Run(f);
        public T Run<A, T>(A arg, Func<ClientProgram, A, T> f) => program.Run(arg, f);

        /// <summary>Whether Main has returned within ms; the exception it ended with, if any, is thrown.</summary>
        public bool Ended(int ms = 15000) => program.Ended(ms);

        public void Dispose() {
            program.Close();
            AppDomain.Unload(domain);
            Environment.CurrentDirectory = currentDirectory;
            Directory.Delete(dir, true);
        }
    }

    /// <summary>The client's side of Client: its Main on a thread of its own, and its windows.</summary>
    public sealed class ClientProgram : MarshalByRefObject {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        Thread main;
        Exception error;

        public void Start() {
            MethodInfo entry = typeof(global::RecIt.MainForm).Assembly.EntryPoint;
            main = new Thread(() => {
                try { entry.Invoke(null, new object[] { new string[0] }); }
                catch (TargetInvocationException e) { error = e.InnerException; }
            });
            main.SetApartmentState(ApartmentState.STA);
            main.IsBackground = true;
            main.Start();
        }

        public T Run<T>(Func<ClientProgram, T> f) => f(this);
        public T Run<A, T>(A arg, Func<ClientProgram, A, T> f) => f(this, arg);

        static Form[] Shown() {
            try { return Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed && f.Visible).ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        /// <summary>Waits until a window of type T is shown; returns it.</summary>
        public T Window<T>(int ms = 20000) where T : Form {
            if (!Wait(() => Shown().OfType<T>().Any(), ms))
                throw new TimeoutException(typeof(T).Name + " not shown; " + error);
            return Shown().OfType<T>().First();
        }

        public bool IsShown<T>() where T : Form => Shown().OfType<T>().Any();

        public static bool Wait(Func<bool> condition, int ms = 15000) {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms) Thread.Sleep(50);
            return condition();
        }

        /// <summary>Runs f on the thread of control c.</summary>
        public R On<R>(Control c, Func<R> f) => (R)c.Invoke(f);

        /// <summary>A field of the program's objects, private ones too.</summary>
        public T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        public string Text(Control c, string control) => On(c, () => Field<Control>(c, control).Text);
        public void Click(Control c, string button) => On(c, () => { Field<Button>(c, button).PerformClick(); return 0; });
        public void Click(Form f, string menuItem, bool menu) => On(f, () => { Field<ToolStripMenuItem>(f, menuItem).PerformClick(); return 0; });

        public bool Ended(int ms) {
            bool ended = main.Join(ms);
            if (error != null) throw new Exception("Main ended with " + error);
            return ended;
        }

        public void Close() {
            foreach (Form f in Shown().Where(f => f.Owner == null))
                try { On(f, () => { f.Enabled = true; f.Close(); return 0; }); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            main.Join(15000);
        }
    }
}
