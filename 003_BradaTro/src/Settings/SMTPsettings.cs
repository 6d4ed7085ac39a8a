/*
 * Mail-server connection values, each given a default by the constructor and replaceable through
 * its public setter.
 */
using System;

namespace BradaTro.Settings
{
    public class SMTPsettings
    {
        public String smtpServer { get; set; }
        public int smtpPort { get; set; }
        public String smtpFrom { get; set; }
        public String smtpPassword { get; set; }

        public SMTPsettings()
        {
            smtpServer = "smtpservr.yourcompany.example";
            smtpPort = 123456;
            smtpFrom = "youremailaddresfrom@yourcompany.example";
            smtpPassword = "yourpassword";
        }
    }
}
