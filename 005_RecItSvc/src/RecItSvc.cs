using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using SIP_Recorder;

namespace RecItSvc
{
    /// <summary>
    /// The service. Run by the service manager, it writes event 1598 (the entry the tray indicator
    /// task waits for) and starts the Core; with -console on the command line the Core runs in the
    /// terminal and takes its commands from the standard input until "exit".
    /// </summary>
    public class RecItSvc : ServiceBase
    {
        public RecSettings mSettings;
        public bool isConsoleMode;
        private Core core;

        public RecItSvc()
        {
            ServiceName = "RecItSvc";
        }

        static void Main(string[] args)
        {
            // A service starts in the system folder; settings.xml and the list files are opened
            // by relative path.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            RecItSvc svc = new RecItSvc();
            using (CfgManager cfg = new CfgManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml")))
            {
                cfg.DeserializeSettings();
                svc.mSettings = cfg.settings;
            }
            svc.isConsoleMode = Array.IndexOf(args, "-console") >= 0;
            // The Core's first TcpConsole reads these.
            RegistrationData.IsService = !svc.isConsoleMode;
            RegistrationData.OutToTcp = !svc.isConsoleMode;
            if (!svc.isConsoleMode)
            {
                ServiceBase.Run(svc);
                return;
            }
            // In console mode the Commander's loop runs inside the Core's constructor.
            svc.core = new Core(svc);
            svc.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            EventLog.WriteEntry("RecItSvc", "RecItSvc started.", EventLogEntryType.Information, 1598);
            core = new Core(this);
        }

        protected override void OnStop()
        {
            core.Stop();
            core.Close();
        }
    }
}
