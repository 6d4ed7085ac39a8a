/*
 * Connection endpoint and queue folder paths with constructor defaults; OCM_PbxIP gets no default
 * and stays null until set. Both paths end in a backslash, so file names can be appended directly.
 */
using System;

namespace BradaTro.Settings
{
    public class OCM_Settings
    {
        public String OCM_IP { get; set; }
        public int OCM_Port { get; set; }
        public String OCM_PbxIP { get; set; }
        public String QueuesDirectory { get; set; }
        public String ExecutiveQueueFile { get; set; }

        public OCM_Settings()
        {
            OCM_IP = "127.0.0.1";
            OCM_Port = 12009;
            QueuesDirectory = @"C:\RALNEZO Lab\Bralerio OCM\";
            ExecutiveQueueFile = @"C:\RALNEZO Lab\Bralerio OCM\Server\Queue\";
        }
    }    
}
