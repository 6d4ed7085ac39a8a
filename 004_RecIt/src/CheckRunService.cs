using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RecIt
{
    /// <summary>
    /// Starts (start true) or stops the recorder service "RecItSvc" through Windows' service
    /// control command, as recitrestart.bat does ("sc.exe stop RecItSvc", "sc.exe start RecItSvc"),
    /// and tells the user how it went.
    /// </summary>
    public class CheckRunService
    {
        public CheckRunService(SIP_Recorder.RecSettings settings, bool start, ControlsDic.ControlsDic dic)
        {
            using (Service s = new Service(AppDomain.CurrentDomain.BaseDirectory + @"\RecItSvc.exe"))
            {
                int code;
                string output = Sc((start ? "start " : "stop ") + s.serviceName, out code);
                // Error 1060: the service is not installed.
                if (code == 0)
                    MessageBox.Show(UseDictionary.TextFromDic(start ? "serviceStarted" : "serviceStopped", dic.current_dic));
                else
                    MessageBox.Show(output.Contains("FAILED 1060") ? UseDictionary.TextFromDic("serviceNotInstalled", dic.current_dic) : output);
            }
        }

        /// <summary>
        /// The service with its Status, or null when it is not known.
        /// </summary>
        public static Service Check_Service(Service s)
        {
            int code;
            // sc query answers with a line "STATE : 4  RUNNING"; the number is the status.
            Match state = Regex.Match(Sc("query " + s.serviceName, out code), @"STATE\s*:\s*(\d+)");
            if (code != 0 || !state.Success)
                return null;
            s.Status = (ServiceControllerStatus)Convert.ToInt32(state.Groups[1].Value);
            return s;
        }

        /// <summary>
        /// Runs sc.exe with the arguments; its output, and its exit code in code (-1 when it could
        /// not be run).
        /// </summary>
        static string Sc(string arguments, out int code)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("sc.exe", arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    code = p.ExitCode;
                    return output;
                }
            }
            catch (Exception e)
            {
                code = -1;
                return e.Message;
            }
        }
    }

    /// <summary>
    /// The recorder service, described by the path of its executable (RecItSvc.exe).
    /// </summary>
    public class Service : IDisposable
    {
        public string exePath;
        public string serviceName = "RecItSvc";
        public ServiceControllerStatus Status;

        public Service(string exePath)
        {
            this.exePath = exePath;
        }

        public void Dispose()
        {
        }
    }
}
