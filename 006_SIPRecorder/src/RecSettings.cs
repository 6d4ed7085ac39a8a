/*
 * Holds the recorder's configuration as one object that is read from and written to settings XML.
 * Clone gives a shallow copy. EqualNeededToRestartParameters compares only the network and PBX
 * fields, so a caller can tell whether a settings change needs a restart. The SMTP fields,
 * smtp_local and usersMailList decide the mailer's account and recipient lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
namespace SIP_Recorder
{
    [Serializable]
    public class RecSettings: ICloneable
    {
        /// <summary>
        /// MemberwiseClone copies references, so the clone shares usersMailList with the original,
        /// and changes to its users are seen by both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// Returns true only when all sixteen listed address, port, NAT and PBX fields match, with
        /// strings compared by value through ==. Other fields such as SMTP or logging settings are
        /// ignored, so a change to them alone still returns true. settingsToCompare must not be
        /// null, since its members are read directly.
        /// </summary>
        public bool EqualNeededToRestartParameters(RecSettings settingsToCompare)
        {
            if (this.SrvIP == settingsToCompare.SrvIP &&
                this.SrvPort == settingsToCompare.SrvPort &&
                this.PBX_DSP_IP == settingsToCompare.PBX_DSP_IP &&
                this.PBX_DSP_IP1 == settingsToCompare.PBX_DSP_IP1 &&
                this.PBX_DSP_IP2 == settingsToCompare.PBX_DSP_IP2 &&
                this.PBX_DSP_IP3 == settingsToCompare.PBX_DSP_IP3 &&
                this.PBX_IP == settingsToCompare.PBX_IP &&
                this.PBX_Port == settingsToCompare.PBX_Port &&
                this.useMntAsMirror == settingsToCompare.useMntAsMirror &&
                this.useNAT == settingsToCompare.useNAT &&
                this.usePBX == settingsToCompare.usePBX &&
                this.pbx == settingsToCompare.pbx &&
                this.natSubstituitionIP == settingsToCompare.natSubstituitionIP &&
                this.natSubstituitionIP1 == settingsToCompare.natSubstituitionIP1 &&
                this.natSubstituitionIP2 == settingsToCompare.natSubstituitionIP2 &&
                this.natSubstituitionIP3 == settingsToCompare.natSubstituitionIP3)
                return true;
            else
                return false;
        }
        public string serverNetName;
        public DateTime settingscreationtimestamp;
        public string serverGuid;
        public string SrvPort { get; set; }
        public string sipExts { get; set; }
        public string PBX_IP;
        public string PBX_DSP_IP;
        public string PBX_DSP_IP1;
        public string PBX_DSP_IP2;
        public string PBX_DSP_IP3;
        public bool usePBX;
        public string PBX_Port;
        public bool enableTelemetry { get; set; }
        public string SrvIP;
        public string sipClientPort;
        public string natSubstituitionIP;
        public string natSubstituitionIP1;
        public string natSubstituitionIP2;
        public string natSubstituitionIP3;
        public string locale;
        public string log_login;
        public string log_psw;
        public string old_login;
        public string old_psw;
        public string arch_time_mode;
        public string arch_mode;
        public string arch_parms;
        public int licence_qty;
        public string server_mode;
        public string errorLogFile;
        public bool useErrLog;
        public bool logevents;
        public int logLevel;
        public string appLogFile;
        public bool sip;
        public bool h323;
        public bool mgcp;
        public bool encrypt;

        public string pausekey;
        public string audioformat;
        public decimal noaudio;
        public bool recOnlyAfterAnswer;
        public int sip_channels_qty;
        public string voiplicense;

        /// <summary>
        /// The mailer accepts these only when all are filled, smtpPort is at least 25 and not
        /// 123456, and none equals its template placeholder; otherwise it sends through a built-in
        /// account.
        /// </summary>
        public string smtpServer { get; set; }
        public int smtpPort { get; set; }
        public string smtpFrom { get; set; }
        public string smtpPassword { get; set; }
        public double minimumCallDuration { get; set; }
        public bool sendEmailErrorNotifications { get; set; }
        public bool sendEmailRecordNotifications { get; set; }

        public bool rec_log;
        public bool rec_xml;
        public int rec_log_level;
        public string rec_log_path;
        public int max_days;
        public bool useMntAsMirror;
        public bool useNAT;
        public string pbx;
        /// <summary>
        /// When true, the mailer ignores the SMTP fields above and always uses its built-in
        /// account.
        /// </summary>
        public bool smtp_local;
        public string sheduledReportsListFile;
        /// <summary>
        /// Starts empty, so recipient lookups can iterate it even when no users are configured.
        /// </summary>
        public List<User> usersMailList = new List<User>();
        public DateTime workDayStart;
        public DateTime workDayEnd;
        public int inactivityPeriod;
        public string reportFolder;
        public int deviceToListen;
        public int nicIndex;
        public string records_path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Records\records.db");

        public int chanNum;
        /// <summary>
        /// Excluded from XML serialization, so it is not written to the settings file and reads
        /// back as false.
        /// </summary>
        [XmlIgnoreAttribute]
        public bool demo;
        public string CurrentSettingsFileName { get; set; }
    }
}
