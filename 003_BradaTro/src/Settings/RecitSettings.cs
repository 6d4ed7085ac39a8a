namespace BradaTro.Settings
{


    public class RecitSettings
    {

        /// <summary>
        /// Ip for the recit tcp connection
        /// </summary>
        public string RecitIP { get; set; } 

        /// <summary>
        /// Port for the recit tcp connection
        /// </summary>
        public int RecitPort { get; set; } 

        /// <summary>
        /// Timeframe for the presence management
        /// </summary>
        public decimal TimeFrame { get; set; }

        /// <summary>
        /// Ip for the callshop tcp connection
        /// </summary>
        public string RecitPbxIP { get; set; } 

        /// <summary>
        /// If set the local calls recording are enabled/disabled
        /// </summary>
        public bool LocalCallsDisabled { get; set; } 


        /// <summary>
        /// RecitPbxIP gets no default and stays null until set; every other property gets a value
        /// here.
        /// </summary>
        public RecitSettings()
        {
            RecitIP = "192.168.1.4";
            RecitPort = 12002;
            LocalCallsDisabled = false;
            TimeFrame = 1100;
        }
    }
}
