using System;
using System.ServiceProcess;

namespace RecIt
{
    /// <summary>
    /// Starts (start true) or stops the recorder service "RecItSvc".
    /// </summary>
    public class CheckRunService
    {
        public CheckRunService(SIP_Recorder.RecSettings settings, bool start, ControlsDic.ControlsDic dic)
        {
        }

        /// <summary>
        /// The service with its Status, or null when it is not known.
        /// </summary>
        public static Service Check_Service(Service s)
        {
            return null;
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
