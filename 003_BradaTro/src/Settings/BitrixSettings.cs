/*
 * Groups the BitrixSettings integration options: UI language, server port, host, country code and
 * on/off flags. The constructor sets all of them except AstinBxHost, which stays null; for example
 * the language is ru, the port 12020 and the country code +373.
 */
using System.Windows.Forms;
using BradaTro.Utilits;

namespace BradaTro.Settings {
    public class BitrixSettings{
        public string Language{ get; set; }
        public int BxServerPort{ get; set; }
        public string AstinBxHost{ get; set; }
        public string CountryCode { get; set; }
        public bool KeepCardOpen { get; set; }
        public bool NotifyOnIncomingCall { get; set; }
        public bool UploadToBitrix { get; set; }
        public bool LoadLines { get; set; }
        public bool KeepCardOpened { get; set; }

        public BitrixSettings() {
            Language = "ru";
            BxServerPort = 12020;
            CountryCode = "+373";
            KeepCardOpen = false;
            NotifyOnIncomingCall = true;
            UploadToBitrix = true;
            LoadLines = true;
            KeepCardOpened = false;
        }
    }
}
