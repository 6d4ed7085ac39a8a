/*
 * Starts the application. The sign-in form runs modally on a background thread while the main
 * thread waits for its connection-completed event. If the connection result is anything but "NG",
 * the main form opens modally with that result as its only argument. Once the main form reports it
 * has loaded, the sign-in form is closed.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using RecIt.LoginForm;
using VRL;

namespace RecIt
{
    class Program
    {
        private static LoginForm.LoginForm loginForm;
        /// <summary>
        /// Volatile makes each read in Main's wait loop see the value written on the sign-in
        /// thread.
        /// </summary>
        private static volatile bool loginCompleted = false;
        private static MainForm mf;

        [STAThread]
        static void Main(string[] args)
        {
            // Relative file paths then resolve against the executable's folder, whatever directory
            // it was started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Thread th = new Thread(() =>
                {
                      loginForm = new LoginForm.LoginForm();
                      loginForm.EventConnectionCompleted += new ConnectionCompleted(LoginForm_EventConnectionCompleted);
                      // ShowDialog blocks this thread and runs its message loop, which is what
                      // lets the later Invoke reach the form.
                      loginForm.ShowDialog();
               
                });
            // A background thread does not keep the process alive once Main returns.
            th.IsBackground = true;
            th.Start();
            while (loginCompleted == false) { }


            if (loginForm.ConnectionResult != "NG")
            {
                // The handler is attached before the main form is built and shown, so it is in
                // place when the loaded event is raised.
                MainForm.EventMainFormLoaded += MainForm_EventMainFormLoaded;
                mf = new MainForm(new []{loginForm.ConnectionResult});
                mf.ShowDialog();       
            }
        }

        static void LoginForm_EventConnectionCompleted()
        {
            loginCompleted = true;
        }

        static void MainForm_EventMainFormLoaded()
        {
            // The sign-in form belongs to the other thread, so closing it is marshalled through
            // Invoke. Mono's modal main window disables every other form, and a disabled form
            // ignores Close, so it is enabled first.
            loginForm.Invoke((Action)(() => { loginForm.Enabled = true; loginForm.Close(); }));
        }
     

    }
}
