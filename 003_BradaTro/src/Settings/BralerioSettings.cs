/*
 * Holds the server configuration as public fields and properties: PostgreSQL connection, PBX and
 * server ports, archiving schedules, and log and record paths. It also covers VoIP recording
 * options and nested SMTP, notification, integration and OCM settings. The pg_ properties store
 * into private spg_ fields and raise the static pgSettsChangedEvent only when a value changes.
 * Field initializers give one set of defaults. The parameterless constructor then overwrites the
 * PostgreSQL address and port, creates DB\Records and DB\Logs under the application base directory
 * and points the record and log paths there; the bool constructor does none of this.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using BradaTro.Utilits;
using System.Collections.Generic;

namespace BradaTro.Settings {
    public class BralerioSettings{
        public string dbNetName;
        public string sheduledReportsListFile;
        public List<string> repMailList;
        public string reportFolder;
        /// <summary>
        /// The event is static, so every subscriber hears changes made on any instance, with that
        /// instance passed as sender.
        /// </summary>
        public static event EventHandler pgSettsChangedEvent;

        protected virtual void On_pgSettsChangedEvent() {
            // The null check keeps a change with no subscribers from throwing.
            if(pgSettsChangedEvent != null) pgSettsChangedEvent.Invoke(this, new EventArgs());
        }

        public string pg_ip {
            get { return spg_ip; }
            // Assigning the current value returns early, so only a real change raises the event;
            // strings compare by content here.
            set { if(spg_ip == value) return;
                  spg_ip = value;
                  On_pgSettsChangedEvent();
                }
        }
        public int pg_port {
            get { return spg_port; }
            set {
                if(spg_port == value) return;
                spg_port = value;
                On_pgSettsChangedEvent();
            }
        }
        public string pg_login {
            get { return spg_login; }
            set {
                if(spg_login == value) return;
                spg_login = value;
                On_pgSettsChangedEvent();
            }
        }
        public string pg_psw {
            get { return spg_psw; }
            set {
                if(spg_psw == value) return;
                spg_psw = value;
                On_pgSettsChangedEvent();
            }
        }
        public DateTime ArchStart { get; set; }
        public DateTime ObjArchStart { get; set; }
        public int UsedTimeOffset { get; set; }
        public string db_filename = @"C:\RALNEZO\Bralerio\Postgres\bin\postgres.exe"; 
        public string mainDbName = "Braleriodb";
        public string calllsDbName = "calls";
        public bool autoshare = true;
        /// <summary>
        /// Backing fields for the pg_ properties; writing them directly raises no change event.
        /// </summary>
        private string spg_ip = "192.168.0.1";
        private int spg_port = 5432;
        private string spg_login = EnrDcr.EnrResult("postgres");
        private string spg_psw = EnrDcr.EnrResult("bralerio");

        //запись + спрятывание
        public bool use_ethernet = true;
        public string PBX_IP = "192.168.0.100";  // ip коммутатора
        public string PBX_Port = "33333"; //порт экс-ва
        public string muxPort = "33334"; //порт на который будет посылаться поток из MUX

        public string SrvPort = "12001"; //// порт серверного приложения
        public string SrvIP = "192.168.0.1";

        public string LocalBridgePart { get; set; } = "10.10.1.";
        public int pfx_out = -1; // outgoing prefix: 1 - city, 2 - intrcity, 3 - international
        public int pfx_inc = -1; // incoming prefix 1 - city, 2 - interurban, 3 - international
        public bool use_pfx_out = false; 
        public bool use_pfx_inc = false;
        public bool useMUX = false;
        public bool use_log = false;
        // лог вызовов
        public string callsLogFilename = @"C:\RALNEZO\Bralerio\BralerioServer\DB\calls.s3db";  //название файла базы данных вызовов (calls.s3db)
        public string DbServerName = string.Empty;
        public string DbName = string.Empty;
        public string TableName = string.Empty;
        
        public string arch_time_mode = "exactly";  //mode of time: interval or exactly
        /// <summary>
        /// archiving mode: H,D,W,M
        /// </summary>
        public string arch_mode = "D";
        /// <summary>
        /// time for archiving: format- hh:mm:ss;yyyy-MM-dd;day 
        /// </summary>
        public string arch_parms = "00:00:59;7;0";
        public bool archAtStart = false;
        public bool archAtShutdown = false;
        public decimal keepArchivesNumber = 2;
        public int licence_qty = 3;
        public string server_mode = "run";
        public string errorLogFile = @"C:\RALNEZO\Bralerio\BralerioServer\DB\Logs\errorLog.txt"; //путь файла журнала ошибок (errorLog.txt)
        public string applicationLogFile = @"C:\RALNEZO\Bralerio\BralerioServer\DB\Logs\appLog.txt"; //путь файла журнала работы (appLog.txt)
        public bool useErrLog = true; //использовать файл журнала пользователя (если да, то см след)
        public bool logevents = true; //запись всех операций пользователя
        public int logLevel = 0; //0-нормальный 1-подробный
        public string logPath = string.Empty;

        public bool sip = true;
        public bool h323 = false;
        public bool mgcp = false;
        public bool encrypt = false;
        public string pausekey = "*";
        public string audioformat = "wav";
        public decimal noaudio = 0;
        public int sip_channels_qty = 0;
        public int voipLogLevel = 1; //1- normal, 0-detailed
        public bool rec_log = true;
        public bool rec_xml = true;
        public string rec_log_path = @"C:\RALNEZO\Bralerio\BralerioServer\DB\Logs\VoIP-Recorder-Log.txt";
        public string recordsDbPath = @"C:\RALNEZO\Bralerio\BralerioServer\DB\Records\records.db";
        public int max_days = 0;
        public bool useMntAsMirror = false;
        public bool smtp_local = false;
        /// <summary>
        /// Skips the parameterless constructor's work, so nested settings such as SMTP_settings
        /// stay null and paths keep their initializer values; manager only turns on use_log.
        /// </summary>
        public BralerioSettings(bool manager) {
            if(manager) {
                use_log = true;
            }
        }
        public BralerioSettings() {
            pg_ip = "192.168.1.4";
            pg_port = 15432;
            pg_login = EnrDcr.EnrResult("postgres");
            pg_psw = EnrDcr.EnrResult("bralerio");
            presetTimeDifference = "00:00:00";
            // Creates DB\Records under the base directory when missing, so recordsDbPath points
            // into an existing folder.
            if(!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"DB\Records")) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"DB\Records");
            recordsDbPath = AppDomain.CurrentDomain.BaseDirectory + @"DB\Records\records.db";
            SMTP_settings = new SMTPsettings();
            notificationsPermissions = new NotificationsPermissions();
            BitrixIntegationEnabled = true;
            HttpIntegationEnabled = true;
            recitSettings = new RecitSettings();
            BxSettings = new BitrixSettings();
            OcmSettings = new OCM_Settings();
            // Moves both log files into DB\Logs under the base directory, replacing the fixed
            // paths from the initializers.
            SetPathesToDefault();
        }
        public void SetPathesToDefault(){
            if(!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs")) Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs");
            applicationLogFile = AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs\appLog.txt"; //путь файла журнала работы (appLog.txt)
            errorLogFile = AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs\errorLog.txt"; //путь файла журнала ошибок (errorLog.txt)
        }
        /// <summary>
        /// Works like SetPathesToDefault, but the logs go into the folder
        /// PathCreator.SetDatedDirectiories returns for DB\Logs, with names from
        /// PathCreator.GetTimedFileName.
        /// </summary>
        public void SetPathesToDatedDefault(){
            if(!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs")) {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs");
            }
            string dir = PathCreator.SetDatedDirectiories(AppDomain.CurrentDomain.BaseDirectory + @"DB\Logs");
            applicationLogFile = Path.Combine(dir, PathCreator.GetTimedFileName("appLog.txt")); //путь файла журнала работы (appLog.txt)
            errorLogFile = Path.Combine(dir, PathCreator.GetTimedFileName("errorLog.txt")); //путь файла журнала ошибок (errorLog.txt)
        }

        /// <summary>
        /// Старые настройки для компаньона
        /// </summary>
        public string objArch_time_mode = "exactly"; //mode of time: interval or exactly
        public string objArch_mode = "D"; //archiving mode: Hourly Daily Weekly Monthly
        public string objArch_parms = "00:00:59;7;0"; //time for archiving: format- hh:mm:ss;yyyy-MM-dd;day 
        public decimal olderThan = 60; //keep calls older than n days.
        public bool objArchAtStart = false;
        public bool objArchAtShutdown = false;
        
        public decimal keepCallsArchiveDays = 90;
        public decimal keepMainArchiveDays = 90;
        /// <summary>
        /// Raw text behind PresetTimeDifference; the parameterless constructor resets it to zero.
        /// </summary>
        public string presetTimeDifference = "00:00:00";

        /// <summary>
        /// XmlIgnore keeps this property out of the XML form, so only the presetTimeDifference
        /// string is stored and this property converts it.
        /// </summary>
        [XmlIgnore]
        public TimeSpan PresetTimeDifference {
            get {//00:00:00.0000000
                TimeSpan result = new TimeSpan(0, 0, 0);
                // '01:30:00' gives 1 h 30 min; text that TimeSpan cannot parse gives zero instead
                // of throwing.
                if(TimeSpan.TryParse(presetTimeDifference, out result)) {
                    return result;
                }
                return new TimeSpan(0, 0, 0);
            }
            set {
                // Stored in TimeSpan's default text form, so minus two hours becomes '-02:00:00',
                // which the getter parses back.
                presetTimeDifference = value.ToString();
            }
        }

        public bool detailedCallLog = false;
        public bool logFinalizedOnly = true;
        public int nicIndex = 0; //index in network interfaces array

        public string DisplayChannels { get; set; }
        public SMTPsettings SMTP_settings { get; set; }
        public NotificationsPermissions notificationsPermissions { get; set; }
        public RecitSettings recitSettings { get; set; }
        public bool RecitIntegrationEnabled { get; set; }
        public bool HttpIntegationEnabled { get; set; }
        public bool BitrixIntegationEnabled { get; set; }
        public BitrixSettings BxSettings { get; set; }
        public OCM_Settings OcmSettings { get; set; }
        public bool HasToUseHttps { get; set; }

        public string records_path = @"C:\RALNEZO\Bralerio\BralerioServer\DB\Records\";
        public int chanNum = 4;//количество каналов
    }
}
