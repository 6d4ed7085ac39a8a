/*
 * Holds connection and display settings. These cover the address, AMI and ARI ports and
 * credentials of an Asterisk server, and a database login under the MS_ names. They also hold
 * event filters, queue lists and a Members map, and QueuePosition pairs a queue name with an alias
 * and a Tile number.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using BradaTro.Utilits;

namespace BradaTro.Settings {
    public class AsteriskSettings{
        public string AsterIpAddress { get; set; }
        public int AmiPort { get; set; }
        public int AriPort { get; set; }
        public string AmiLogin { get; set; }
        public string AmiPsw { get; set; }
        public string AriLogin { get; set; }
        public string AriPsw { get; set; }

        public string MS_Database { get; set; }
        public string MS_IP { get; set; }
        public int MS_Port { get; set; }
        public string MS_User { get; set; }
        public string MS_Psw { get; set; }
        public int MS_AuthMethod { get; set; }

        public List<EventType> ExludedEvents { get; set; }
        public List<EventType> ObservedEvents { get; set; }

        public bool MonitorOnlyObserved { get; set; }

        public List<string> Queues { get; set; }
        public List<QueuePosition> Q_Positions { get; set; }

        public DictionaryX<string, string> Members { get; set; }

        /// <summary>
        /// XmlIgnore keeps this runtime flag out of the XML form of the settings.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsInitialization { get; set; }

        /// <summary>
        /// Only the address, ports, logins and database name get defaults; MS_Port and
        /// MS_AuthMethod stay 0, and every list and the Members map stay null until set.
        /// </summary>
        public AsteriskSettings() {
            AsterIpAddress = "192.168.1.45";
            AmiPort = 5308;
            AriPort = 8088;
            AmiLogin = "ami_user";
            AmiPsw = "ami_password";
            AriLogin = "ari_user";
            AriPsw = "ari_password";

            MS_IP = "127.0.0.1";
            MS_User = "msremoteuser";
            MS_Psw = "mspassword";
            MS_Database = "asteriskcdrdb";
        }

    }
    public class QueuePosition{
        public string Queue { get; set; }
        public string NameAlias { get; set; }
        public int Tile { get; set; }
    }
}
