using System;
using VRL;

namespace SIP_Recorder
{
    /// <summary>
    /// The values 0, 1 and 2 line up with DIRECTION (1 outgoing, 2 incoming). Udefined in a User's
    /// _Direction means any direction.
    /// </summary>
    public enum Directions { Udefined, Outgoing, Incoming };

    public enum SipStates
    {
        OnCallOffered,
        OnCallConnected,
        OnCallIdle,
        Connected,
        RecordFile,
        RecordComplete,
        OnDtmfReceived,
        StartRecord,
        Expired,
        CallInProgress,
        CallUpdated,
        DatabaseRecordComplete,
        CallSynchronized,
        MGCP_CallModified,
        OnCallUpdated
    };

    public delegate void ListenedUdpPacketReceived(int chanIndex, int direction, byte[] payload);

    public delegate void CallDetailsHandler(SipStates state, int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID,
                                           string UniqueID, string AudioFile, string s64, int CallDir,
                                           string DTMFstr, long records, DateTime connectTime);

    public delegate void CallSynchronized(long parentCallNr, string audioFile, string uniqueID);

    public delegate void AudioConverted(int chanIndex);

    /// <summary>
    /// Per-call state of one recording channel, keyed by ChanIndex, which starts at -1.
    /// </summary>
    public class VR2Channel : ICloneable, IDisposable
    {
        public VR2Channel(RecSettings settings)
        {
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + new string('!', 15) + "\r\n" + "Setting Up new VR2Channel." + "\r\n" + new string('!', 15));
            // initializes the VR2 channel

            ChanIndex = -1;
            ChanName = "";
            this.settings = settings;

            // Reset only acts when its argument equals ChanIndex, so ChanIndex must be set first.
            // Passing the current value forces the initial state.
            Reset(ChanIndex);

        }

        private RecSettings settings;
        public int ChanIndex; //index 0 is reserved for mixed recording
        public int ChanStatus = -1; //Get status for current SIP-channel. -1 - closed
        // The values the Recorder writes into ChanStatus (Vr2ChStates); Reset (-1) is written by Reset.
        public enum ChanStatuses { Reset = -1, Idle = (int)Vr2ChStates.chStCallIdle, CallOffered = (int)Vr2ChStates.chStCallOffered, Connected = (int)Vr2ChStates.chStCallConnected, RecordStarted = (int)Vr2ChStates.chStRecordWaiting }
        public string protocol;
        //Get IP address of caller - person who initiates the call
        public string CallerIP;
        //Get caller ID. This is phone number usually, but this can contain additional information of caller
        //That info can be UserName or DisplayName if such info is provided.
        public string CallerID;
        //Get IP address of callee. This is person who receives the call
        public string CalleeIP;
        //Get callee ID. This is phone number usually, but this can contain additional information of callee
        //That info can be UserName or DisplayName if such info is provided.
        public string CalleeID;
        //Get call unique id. This unique id is given by SIP client who initiates the call.
        public System.DateTime InitTime;
        public System.DateTime ConnectTime;
        public System.DateTime EndTime;
        public string UniqueID;
        //Get audio recording file for running call. Full path is provided. (X:\recorded\audio.wav)
        public string AudioFile;
        public int AudioFileNum;
        //Get Base64 encoded string of call conversation. Length depends on amount of packets collected in probe for this call.
        public string s64;
        ///Get call ending reason
        public int Reason;
        //Get call direction - is it inbound or outbound call
        public int CallDir;
        //Get flag about call connection status.
        public bool CallConnected;
        //Gets currently collected dtmf digits for running call.
        public string DTMFStr;
        //Buffering flag
        public int ConversationStart;

        public string ChanName;

        public string ID;         // ID for this RECORD in sql Table (32 signs)
        public int PORT_ID;          // Port Id's for differenet ports or SIP Channels (if in one port there are several SIP channels) - 
        public string PORT_LABEL;    // meaningful name to the port
        public int DIRECTION;        // 1 = outgoing; 2 = incoming
        public int DURATION;         // in seconds
        public int RINGTIME = 0;         // in seconds
        public string DIALED_NUMBER; // dialed number, i.e. user's NAME
        public string CALLER_ID;     // the full contents of the SIP From header
        public string CALLER_NAME;   // caller name
        public string EXT;           // caller extension
        public int TRUNK;            // index of the trunk - SIP IP address
        public string LABEL;         // meaningful name to the record
        public string COMMENT;       // not used - may be for PBX to mark special conditions
        public long ParentCall;   // If set, defines call number of parent call. Otherwise set to -1.

        public string ownerDN { get; set; }
        public string ownerName { get; set; }
        public string dialed { get; set; }
        public string dialedName { get; set; }
        public string caller { get; set; }
        public string callerName { get; set; }
        public bool IsSynchronized { get; set; }

        public SipConnection sipConnection;
        public MgcpConnection mgcpConnection;

        //object iterator
        public bool ModTag = false;

        /// <summary>
        /// Does nothing unless ModTag is set and ChanIndex names this channel. audioformat must be
        /// exactly "wav", "mp3" or "gsm" (case-sensitive); any other value leaves the recording
        /// unconverted.
        /// </summary>
        public void ConvertAudioFormat(int ChanIndex, string protocol, TimeSpan wavTotalTime)
        {

            if (this.ModTag && ChanIndex == this.ChanIndex)
            {
                if (settings.audioformat == "wav")
                {
                    AudioConvertion.SimpleWave(AudioFile, protocol, this, settings, wavTotalTime);
                }
                if (settings.audioformat == "mp3")
                {
                    AudioConvertion.WaveToMP3(AudioFile, protocol, this, settings, wavTotalTime, 128);
                }
                if (settings.audioformat == "gsm")
                {
                    AudioConvertion.WaveToGsm(AudioFile, protocol, this, settings, wavTotalTime, 128);
                }
            }
        }

        public void Reset(int chanIndex) // resets the channel to the initial state
        {
            // Calls with another index leave the channel untouched. ChanName, DURATION, RINGTIME,
            // CALLER_NAME, PORT_LABEL, COMMENT, ID, the owner, dialed and caller properties and
            // both connections are not cleared, so they keep their last values.
            if (this.ChanIndex == chanIndex)
            {
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n" + new string('!', 15) + "\r\n" + "Resetting VR2Channel nr. " + chanIndex + "\r\n" + new string('!', 15));
                // A status of -1 marks the channel closed, and a ParentCall of -1 means no parent
                // call. PORT_ID and TRUNK are also set to -1.
                ChanStatus = -1;
                protocol = string.Empty;
                CallerIP = string.Empty;
                CallerID = string.Empty;
                CALLER_ID = string.Empty;
                CalleeIP = string.Empty;
                CalleeID = string.Empty;
                UniqueID = string.Empty;
                AudioFile = string.Empty;
                AudioFileNum = 0;
                s64 = string.Empty;
                Reason = 0;
                CallDir = 0;
                CallConnected = false;
                // Clearing ModTag stops ConvertAudioFormat for this channel until the tag is set
                // again.
                ModTag = false;
                IsSynchronized = false;
                // The times restart at the current moment rather than at a sentinel value.
                InitTime = System.DateTime.Now;
                ConnectTime = System.DateTime.Now;
                EndTime = System.DateTime.Now;
                DTMFStr = string.Empty;
                ParentCall = -1;
                PORT_ID = -1;
                DIALED_NUMBER = string.Empty;
                DIRECTION = 0;
                TRUNK = -1;
                EXT = string.Empty;
                LABEL = string.Empty;
            }
        }

        public object Clone()
        {
            // Shallow copy. settings, sipConnection and mgcpConnection are shared with the
            // original, while value fields are copied.
            VR2Channel vRChan = (VR2Channel)this.MemberwiseClone();
            return vRChan;
        }

        public void Dispose()
        {
        }
    }
}
