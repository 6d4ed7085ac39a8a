using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using PacketDotNet;
using SharpPcap;
using BradaTro.Log;

namespace VRL
{
    /// <summary>
    /// NOTE: VoipRecLib API 2.0.0
    /// </summary>
    public class VoipRecLib :IDisposable
    {
        #region Public static variables
        
        #region Delegate objects
        public static event cbGetRawDatFileName EvtGetRawDataFileName;
        /// <summary>
        /// Generates the name of the file to store RAW audio content of the channel. In RAW format, VoIP packets are recorded as they are received (the audio content is not modified). Thus, the packets must be processed by a codec before a valid WAVE file with speech can be retrieved.
        /// </summary>
        /// <param name="ChanIndex">Index of the channel</param>
        /// <param name="protocol">The protocol</param>
        /// <param name="uniqueID">A unique ID for the call, common to all files and channels associated with the call.</param>
        /// <param name="CallerID">Caller Identifier</param>
        /// <param name="CalleeID">Calle Identifier</param>
        public static string On_EvtGetRawDataFileName(int ChanIndex, string protocol, string uniqueID, string CallerID, string CalleeID) { if (EvtGetRawDataFileName != null) return (EvtGetRawDataFileName(ChanIndex,protocol, uniqueID,CallerID,CalleeID)); else return uniqueID; }

        public static event cbGetWavFileName EvtGetWavFileName;
        /// <summary>
        /// Generates the name of the file to store the recorded audio of the channel. VoIP packets are decoded and stored in WAVE files with 16-bit PCM sample, and the sample rate depends on the audio codec. By default WAV files are generated in the “VR2 Hub” directory.
        /// </summary>
        /// <param name="ChanIndex">Index of the channel</param>
        /// <param name="protocol">The protocol</param>
        /// <param name="uniqueID">A unique ID for the call, common to all files and channels associated with the call.</param>
        /// <param name="CallerID">Caller Identifier</param>
        /// <param name="CalleeID">Calle Identifier</param>
        public static string On_EvtGetWavFileName(int ChanIndex, string protocol, string uniqueID,string CallerID, string CalleeID) { if (EvtGetWavFileName != null) return (EvtGetWavFileName(ChanIndex, protocol, uniqueID,CallerID,CalleeID)); else return uniqueID; }

        public static event cbCallOffered EvtCallOffered;
        /// <summary>
        /// Handles the callback event signifying the cessation of a call (inbound or outbound) or its offering to the RecIt service.
        /// </summary>
        /// <param name="ChanIndex">Channel index. Channels are enumerated starting from 0. There can not be more channels than lincensed. The value of channel parameter can be used as an index in user-defined arrays of name, etc: this is recommended to avoid searching and indexing complexity.</param>
        /// <param name="protocol">The name of VoIP protocol, string value (???probably locales could be important???). In the current version VRL will store in ths field either “SIP” or “MGCP” values.</param>
        /// <param name="CallerIP">IP address and port of the VoIP device representing the caller.  The device can be either initiating or answering extension or line/trunk. Locales could be important here ["127.0.0.1:5060"]</param>
        /// <param name="CallerID">The DN (phone number) of the caller.</param>
        /// <param name="CalleeIP">IP address and port of the remote VoIP device. ["10.10.24.3:5060"]</param>
        /// <param name="CalleeID">The phone number of the caller.</param>
        /// <param name="InitTime">The timestamp of the ring signal while offering or answering a call.</param>
        /// <param name="UniqueID">A unique ID for the call, common to all files and channels associated with the call.</param>
        /// <param name="AudioFile">Name of the file to store transcoded audio associated with the call (16-bit PCM). The type of compression is defined by AudioFileFormat parameter (or udf_GetFileName callback). Together with the audio file, the metadata file will be created with the same name and extension .raw. To disable recording of the actual audio (and corresponding metadata), set an empty value as a return value of udf_GetFileName callback. In the latter case it is still possible to manually build audio files using raw data files and raw2wav.exe utility.</param>
        /// <param name="CallDir">The direction of the call from the point of view of VRL, as MgcpConnection.CallDirection and Vr2Directions number it: <br/>
        /// 0 – unknown direction <br/>
        /// 1 – outbound calls <br/>
        /// 2 – inbound call or offered call
        /// </param>
        /// <param name="comment">Optional comment. Works for MGCP protocol connections.</param>
        public static void On_EvtCallOffered(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, string UniqueID, string AudioFile, int CallDir, string connectionID, string comment = "")
        {
            if (EvtCallOffered != null) EvtCallOffered(ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, UniqueID, AudioFile, CallDir, connectionID, comment);
        }


        public static event cbCallConnected EvtCallConnected;
        /// <summary>
        /// Indicates that the call has been established and its registration/recording are to begin.
        /// </summary>
        /// <param name="InitTime">The timestamp of the ring signal while offering or answering a call.</param>
        /// <param name="ConnectTime">The timestamp of the connection start.</param>
        public static void On_EvtCallConnected(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir)
        {
            if (EvtCallConnected != null) EvtCallConnected(ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, UniqueID, AudioFile, CallDir);
        }

        public static event cbMGCPCallModified EvtMGCP_CallModified;
        /// <summary>
        /// This Event fires when modification of MGCP connection happens. Connection with the same ConnectionID with state PROTOCOL_EVENT_END will be sent.
        /// </summary>
        /// <param name="InitTime">The timestamp of the ring signal while offering or answering a call.</param>
        /// <param name="ConnectTime">The timestamp of the connection start.</param>
        public static void On_EvtMGCP_CallModified(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir)
        {
            if (EvtMGCP_CallModified != null) EvtMGCP_CallModified(ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, UniqueID, AudioFile, CallDir);
        }

        public static event cbCallUpdated EvtCallUpdated;
        /// <summary>
        /// This event occurs when VR2 service monitors key changes in the signalling stream of SIP protocol (e.g., 200 OK header), or the active phase of a conversation.
        /// </summary>
        /// <param name="InitTime">The timestamp of the ring signal while offering or answering a call.</param>
        /// <param name="ConnectTime">The timestamp of the connection start.</param>
        public static void On_EvtCallUpdated(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir, string comment = "")
        {
            if (EvtCallUpdated != null) EvtCallUpdated(ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, UniqueID, AudioFile, CallDir, comment);
        }

        public static event cbCallInProgress EvtCallInProgress;
        /// <param name="InitTime">The timestamp of the ring signal while offering or answering a call.</param>
        /// <param name="ConnectTime">The timestamp of the connection start.</param>
        public static void On_EvtCallInProgress(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir)
        {
            if (EvtCallInProgress != null) EvtCallInProgress(ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, UniqueID, AudioFile, CallDir);
        }

        public static event cbCallIdle EvtCallIdle;
        /// <summary>
        /// Indicates that the current call has ended and does not support unsolicited events. The codes for Reason parameter:<br/>
        ///        -- -1 / VRL_OTHER_END (offered but not connected call)<br/>
        ///        --  0 / VRL_UNAVAILABLE_END (unavailable VoIP channel)<br/>
        ///        --  1 / VRL_NORMAL_END (both sides)<br/>
        ///        --  2 / VRL_CALLER_END (initiator)<br/>
        ///        --  3 / VRL_CALLEE_END (callee)<br/>
        ///        --  4 / VRL_BUSY_END<br/>
        ///        --  5 / VRL_TIMEOUT_END<br/>
        ///        --  6 / VRL_INCOMPLETE_NUMBER (the VRL_NumberType is not set) <br/>
        ///        --  7 / VRL_WRONG_NUMBER (a wrong number is dialed or presumably dialed) <br/>
        ///        --  8 / VRL_VOICEMAIL_NUMBER (VRL_NumberType is in the list of Voice Mail numbers)<br/>
        ///        --  10 / VRL_EMERGENCY_NUMBER (the VRL_NumberType is in the list of Emergency numbers)<br/>
        ///        --  11 / VRL_INTEREARNAL_NUMBER (VRL_NumberType is in the list of Internal numbers)<br/>
        ///        --  12 / VRL_EXTERNAL_NUMBER (VRL_NumberType is in the list of External numbers)<br/>
        /// </summary>
        /// <param name="InitTime">The timestamp of the ring signal while offering or answering a call.</param>
        /// <param name="ConnectTime">The timestamp of the connection start.</param>
        /// <param name="EndTime">The timestamp of the termination of the VoIP session</param>
        /// <param name="Reason">The code indicating the termination reason</param>
        public static void On_EvtCallIdle(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, DateTime EndTime, string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr)
        {
            if (EvtCallIdle != null) EvtCallIdle(ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, InitTime, ConnectTime, EndTime, UniqueID, AudioFile, AudioFileNum, Reason, CallDir, DTMFStr);
        }



        public static event cbCallRecordCompleted EvtRecordCompletetd;
        /// <summary>
        /// Indicates that the final WAV file for the channel has been completed. The function returns an instance of vr2captured class which represents a VoIP/call (it was called "channel" in the early versions of VRL2.VoipRecLib). The returned argument points to the picked data structure. Note that the argument is a pointer so the data can be accessed directly, otherwine you may encounter a delay.
        /// </summary>
        /// <param name="vr2channel">An instance of vr2captured class which represents a VoIP/call.</param>
        public static void On_EvtRecordCompletetd(object vr2channel, int ChanIndex, string protocol, TimeSpan wavTotalTime)
        {
            if (EvtRecordCompletetd != null) EvtRecordCompletetd(vr2channel, ChanIndex, protocol,wavTotalTime);
        }

        public static event cbCallDTMF EvtInCallDTMF;
        /// <summary>
        /// It occurs when the device "pressed" the key (RFC2833/ SIP INFO / inband).
        /// </summary>
        public static void On_EvtInCallDTMF(int ChanIndex, string protocol, string KeyPressed, string DTMFStr)
        {
            if (EvtInCallDTMF != null) EvtInCallDTMF(ChanIndex, protocol, KeyPressed, DTMFStr);
        }

        public static event cbRecording EvtStartRecord;
        /// <summary>
        /// Commands the VRL to return true/false flag instructing if to start or stop audio recording of the call. Works in a separate thread before any audio processing.
        /// </summary>
        public static object On_EvtStartRecord(int chanIndex) { if (EvtStartRecord != null) return EvtStartRecord(chanIndex); else return null; }

        public static event cbRtpPacketReceived EvtAudioBufferReceived;
        public static void On_EvtAudioBufferReceived(int chn, string protocol, string uniqueID, int direction, UdpPacket udpPacket)
        {
            if (EvtAudioBufferReceived != null) EvtAudioBufferReceived(chn, protocol, uniqueID, direction, udpPacket);
        }

        //These events are fired when we free MAC Client connection for connection
        public static event cbArrayItemCleared EvtArrayItemCleared;
        public static void On_EvtArrayItemCleared()
        {
            if (EvtArrayItemCleared != null)
                EvtArrayItemCleared();
        }

        public static event UsedConnectionsQty EvtUsedConnectionsQty;
        public static void On_EvtUsedConnectionsQty(int sip, int mgcp)
        {
            if (EvtUsedConnectionsQty != null)
                EvtUsedConnectionsQty(sip, mgcp);
        }

        public static event RequestExpired EvtRequestExpired;
        public static void On_EvtRequestExpired(int chanIdx)
        {
            if (EvtRequestExpired != null)
                EvtRequestExpired(chanIdx);
        }

        /// <summary>
        /// Unlike the other events this one is per instance, so only handlers on this object see
        /// initialization errors.
        /// </summary>
        public event InittializationErrorHandler EvtInitializationError;

        public static event LcdpParamRecived EvtLcdpParamReceived;
        public static void On_EvtLcdpParamReceived(string param, string deviceId)
        {
            if (EvtLcdpParamReceived != null)
                EvtLcdpParamReceived(param, deviceId);
        }
        #endregion


        /// <summary>
        /// Shared by all instances and rebuilt by every constructor.
        /// </summary>
        public static PacketDuplicationInfo[] packetsWindow;
        #endregion Delegate objects

        #region Public variables
        public Tuple<string, int[], BradaTro.Settings.Options[]> license;
        public static string mCode { get; internal set; }
        public static bool IsLicensed { get; set; }
        public string activationResult { get; internal set; }
        public string actState { get; internal set; }
        public bool IsCapturing { get; internal set; }
        public int chnNumber { get; internal set; }
        public static int chnNumberForListening { get; internal set; }
        public static List<int> listenedChannelsList { get; internal set; }

        public int licensedChnQty { get; set; }
        

        public bool protocolMGCP { get; internal set; }
        public bool protocolSIP { get; internal set; }
        #endregion

        #region Internal variables

        internal string errorFile;
        #region Capture device
        public ICaptureDevice nic0; // device to capture
        public static string nicFilter;
        #endregion
        public PacketProcessing packetProcessor;
        public static ConnectionsIndexesArray connectionsArray;
        /// <summary>
        /// A static counter, so it totals across all instances.
        /// </summary>
        public static ulong duplicatedPackets = 0;
        #endregion

        #region Internal static variables
        public static string audioFolder = AppDomain.CurrentDomain.BaseDirectory + @"Calls\";

        /// <summary>
        /// These static tables are shared by every instance in the application domain.
        /// </summary>
        public static Dictionary<String, SipConnection> sipConnections = new Dictionary<string, SipConnection>();
        public static Dictionary<String, MgcpConnection> mgcpConnections = new Dictionary<string, MgcpConnection>();
        public static Dictionary<String, MgcpEndPointState> endPointStates = new Dictionary<string, MgcpEndPointState>();

        //Phone numbers which corresponds to MGCP phone MAC addresses
        //Dictionary<MAC, ExtossionDN>
        public static Dictionary<string, string> mgcpPhonesNumbers = new Dictionary<string, string>();
        #endregion

        #region Internal variables
        public static int debugLogLevel { get; internal set; }
        public static int logLevel { get; internal set; }
        public static string logPath { get; internal set; }
        public static string logFileName { get; internal set; }
        public static string pbxIP { get; internal set; }
        public static string pbxDspIP { get; internal set; }
        public static int pauseKey { get; internal set; }
        public string natIP { get; set; }
        #endregion


        #region Public methods


        public VoipRecLib(string errorFile, int debug_level)
        {
            this.errorFile = errorFile;
            VoipRecLib.debugLogLevel = debug_level;

            // Unlike SetAudioRootFolder, a failure to create the folder here propagates out of the
            // constructor.
            if (!Directory.Exists(audioFolder)) Directory.CreateDirectory(audioFolder);

            // No trailing separator here, since SetLogFileName adds its own.
            logPath = AppDomain.CurrentDomain.BaseDirectory + @"RecIt Logs";            
            // Set default log file name
            this.SetLogFileName(logPath);            
            VoipRecLib.logLevel = 4;
            pauseKey = 10; // ALLWAYS *

            // Also sets the static mCode that SetLicenseKey passes to lcra.Core later, and sets
            // licensedChnQty, which the window size below depends on.
            license = GetChannelCount();

            // The window size steps with the licensed channel count set just above, so this must
            // follow GetChannelCount: 4 channels give 64 slots, 32 give 128, and anything above 64
            // gives 512.
            packetsWindow = new PacketDuplicationInfo[licensedChnQty > 16 ? (licensedChnQty > 64 ? 512 : 128) : 64];
            var pkt = new PacketDuplicationInfo();
            for (int i = 0; i < packetsWindow.Length; i++)
            {
                packetsWindow[i] = pkt;
            } 
            listenedChannelsList = new List<int>();

            activationResult = "IDLE";

            packetProcessor = new PacketProcessing(this);
        }

        public static int GetInterfacesNumber()
        {
            return CaptureDeviceList.Instance.Count;
        }

        public int selectedNic=-1;
        public bool InitCapture(int nicIndex)
        {
            var instance = CaptureDeviceList.Instance;
            // Requires nicIndex to be below the number of capture devices. Otherwise the
            // initialization error event is raised and false is returned.
            if (instance.Count > 0 && instance.Count >= (nicIndex + 1))
            {
                selectedNic = nicIndex;
                nic0 = instance[nicIndex];
                // The device is opened before the try, so an open failure propagates to the caller
                // instead of being logged.
                nic0.Open(DeviceModes.Promiscuous);
                try
                {
                    // The relative path is resolved against the process working directory, not the
                    // application base directory.
                    if (File.Exists("flt.txt"))
                    {
                        using (StreamReader reader = new StreamReader("flt.txt"))
                        {
                            // Line breaks are removed without inserting a space, so a filter
                            // spread over several lines needs its own separating spaces. Trailing
                            // spaces are trimmed, and a filter that is empty or only whitespace
                            // falls back to "udp".
                            nic0.Filter = reader.ReadToEnd().Replace("\r\n", "").Replace("\n", "").TrimEnd(' ');
                            if (String.IsNullOrWhiteSpace(nic0.Filter))
                            {
                                nic0.Filter = "udp";
                            }
                        }
                    }
                    else
                    {
                        nic0.Filter = "udp";
                    }
                }
                catch (Exception ex)
                {
                    LogUtils.WriteErrLog(ex, "NIC Filter Compile Error: ", true, errorFile);
                    nic0.Filter = "udp";
                }
                // Records whichever filter actually took effect, including the "udp" fallback, for
                // GetNicFilter.
                nicFilter = nic0.Filter;
                // The constructor already creates a processor, so this only applies when it has
                // been cleared.
                if(packetProcessor == null)
                {
                    packetProcessor = new PacketProcessing(this);
                }
                return true;
            }
            else
            {
                // Copying the event to a local keeps a handler removed between the null check and
                // the call from turning the call into a null invocation.
                var ev = EvtInitializationError;
                if(ev != null)
                    ev("Incorrect NIC number - more than number of NICs.");
                return false;
            }
        }

        public void StartCapture()
        {
            // assign packet arrival event handler
            nic0.OnPacketArrival += new PacketArrivalEventHandler(packetProcessor.OnPacketArrival);
            nic0.StartCapture();
            this.IsCapturing = nic0.Started;
        }

        public void FreeCapture()
        {
            // Free handler
            nic0.OnPacketArrival -= new PacketArrivalEventHandler(packetProcessor.OnPacketArrival);
            nic0.StopCapture();            
            packetProcessor.FinishRecordings();
            // Read after stopping, so IsCapturing reflects the device's actual state.
            this.IsCapturing = nic0.Started;            
            nic0.Close();
        }

        public void SetAudioRootFolder(string audioFolder)
        {
            // A failure to create the folder is swallowed, and the path is still stored, so later
            // writes may fail against a missing folder.
            if (!Directory.Exists(audioFolder))
            {
                try
                {
                    Directory.CreateDirectory(audioFolder);
                }catch { }
            }
            VoipRecLib.audioFolder = audioFolder;
        }

        public void SetAudioFileFormat(int audioFormat)
        {
            // Not implemented
        }

        public void SetMaxWavSeconds(int seconds)
        {
            // Not implemented
        }

        public void SetNoAudioSeconds(int MaxSeconds)
        {
            // Not implemented
        }

        public void SetPCAPFileAsInput(string fileName)
        {
            // Not implemented
        }

        public void SetPCAPFileAsOutput(string fileName)
        {
            // Not implemented
        }

        public void SetLogFileName(string logPath)
        {
            // The log directory is created if needed, and a creation failure propagates to the
            // caller.
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);
            // Produces protocolLog_YYYY_MM_DD-hh-mm-ss.txt with every field but the year padded to
            // two digits, so a new name is created each time this is called.
            logFileName = logPath + @"\" + "protocolLog_" + DateTime.Now.Year.ToString() + "_" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "_" + DateTime.Now.Day.ToString().PadLeft(2, '0') + "-" +
                                DateTime.Now.Hour.ToString().PadLeft(2, '0') + "-" + DateTime.Now.Minute.ToString().PadLeft(2, '0') + "-" + DateTime.Now.Second.ToString().PadLeft(2, '0') + ".txt";
        }


        public void SetLogLevel(int _logLevel)
        {
            VoipRecLib.logLevel = _logLevel;
        }

        public void SetDebugLogLevel(int _debugLogLevel)
        {
            VoipRecLib.debugLogLevel = _debugLogLevel;
        }

        public int GetLogLevel()
        {
            return VoipRecLib.logLevel;
        }

        public int GetDebugLogLevel()
        {
            return VoipRecLib.debugLogLevel;
        }

        public string GetLogPath()
        {
            return logPath;
        }

        public void SetEnableXML(bool setEnable)
        {
            // Not implemented
        }
        
        public Tuple<string, int[], BradaTro.Settings.Options[]> SetLicenseKey(string regKey, string appLogFile, string errorLogFile)
        {
            // This one exact key takes the registry-clearing path instead of activating a key.
            if (regKey == "garriraclearregistry")
            {
                lcra.Core core = null;
                bool result = false;

                core = new lcra.Core("RecIt Server", mCode);
                result = core.ClearRegistry(regKey, appLogFile, errorLogFile);

                // After a successful clear the library drops to the unlicensed 4-channel state and
                // appends "?False" to the activation result. A failed clear appends "?True" and
                // reloads whatever license is still stored.
                if (result == true)
                {
                    IsLicensed = false;
                    licensedChnQty = 4;
                    this.activationResult = core.activationResult + "?" + false.ToString();
                    this.actState = core.actState;

                    license = null;
                    return null;
                }
                else
                {
                    this.activationResult = core.activationResult + "?" + true.ToString();
                    this.actState = core.actState;

                    license = core.GetLicenses();
                    return license;
                }
            }
            else
            {
                lcra.Core core = new lcra.Core("RecIt Server", mCode);
                Tuple<string, int[], BradaTro.Settings.Options[]> t = core.ActivateKey(regKey, appLogFile, errorLogFile, "");

                activationResult = core.activationResult;
                actState = core.actState;

                // Short-circuit order matters: t is checked for null before Item3 is indexed. A
                // missing, unactivated or zero-channel license falls back to 4 channels and clears
                // the stored license.
                if (t == null || t.Item1 == "NOT_ACTIVATED" || t.Item3[7].value == 0)
                {
                    licensedChnQty = 4;
                    license = null;
                    return null;
                }
                else
                {
                    IsLicensed = t.Item3[7].value == 0 ? false : true;
                    // The option at index 7 carries the channel count, here and in
                    // GetChannelCount.
                    licensedChnQty = t.Item3[7].value;
                    license = t;
                    return license;
                }
            }
        }
        
        public void SetLicenseMAC(string s)
        {
        }

        public void SetChannelCount(int chnCount)
        {
            // Can only lower the channel count: with 8 licensed, a request for 4 gives 4, while a
            // request for 16 leaves 8.
            if (chnCount <= licensedChnQty) licensedChnQty = chnCount;            
        }
        
        public Tuple<string, int[], BradaTro.Settings.Options[]> GetChannelCount()
        {
            mCode = lcra.Core.GetMachineCode();
            lcra.Core core = new lcra.Core("RecIt Server", mCode);
            Tuple<string, int[], BradaTro.Settings.Options[]> t = core.GetLicenses();

            // On this path the method returns null, but the license field keeps t, so it may hold
            // a NOT_ACTIVATED tuple rather than null.
            if (t == null || t.Item1 == "NOT_ACTIVATED" || t.Item3[7].value == 0)
            {
                licensedChnQty = 4;
                this.license = t;
                return null;
            }
            else
            {
                this.actState = core.actState;
                this.license = t;
                IsLicensed = license.Item3[7].value == 0 ? false : true;
                licensedChnQty = license.Item3[7].value;
                return license;
            }
        }
        
        public void SetProtocol(string protocol)
        {
            // Both flags are reset first, so the last call alone decides. The match is by
            // substring: "SIP,MGCP" enables both, and a string containing neither disables both.
            protocolSIP = protocolMGCP = false;

            if (protocol.Contains("MGCP")) protocolMGCP = true;
            if (protocol.Contains("SIP")) protocolSIP = true;

        }
        public void SetPort(int portNumber)
        {
            // Not implemented
        }
        public void SetFilter(string s, int act)
        {
            // Not implemented
        }
        public void SetExclude(string s, int act)
        {
            // Not implemented
        }

        public static int GetNICCount()
        {
            return CaptureDeviceList.Instance.Count();            
        }

        public static string GetNICName(int nicIndex)
        {
            // An index at or past the device count yields null instead of throwing.
            return CaptureDeviceList.Instance.Count <= 0 || CaptureDeviceList.Instance.Count <= nicIndex ? null : CaptureDeviceList.Instance[nicIndex].Name;
        }

        public static string GetNICDescription(int nicIndex)
        {
            return CaptureDeviceList.Instance.Count <= 0 || CaptureDeviceList.Instance.Count <= nicIndex ? null : CaptureDeviceList.Instance[nicIndex].Description;
        }

        public static string GetNIC_FriendlyName(int nicIndex)
        {
            return CaptureDeviceList.Instance.Count <= nicIndex ? null : (CaptureDeviceList.Instance[nicIndex] as SharpPcap.LibPcap.LibPcapLiveDevice)?.Interface.FriendlyName;
        }

        public static string GetNIC_IP(int nicIndex)
        {
            // The IPv4 and IPv6 addresses of the interface, comma separated.
            var dev = CaptureDeviceList.Instance.Count <= nicIndex ? null : CaptureDeviceList.Instance[nicIndex] as SharpPcap.LibPcap.LibPcapLiveDevice;
            return dev == null ? null : string.Join(", ", dev.Addresses.Where(a => a.Addr != null && a.Addr.type == SharpPcap.LibPcap.Sockaddr.AddressTypes.AF_INET_AF_INET6).Select(a => a.Addr.ipAddress.ToString()));
        }

        public static string GetNIC_MAC(int nicIndex)
        {
            if (CaptureDeviceList.Instance.Count > 0 && CaptureDeviceList.Instance.Count > nicIndex)
            {
                string mac = string.Empty;
                // The device is opened only to read its address and then closed again. A failure
                // to open or read (a device that cannot be opened, e.g. Linux's bluetooth-monitor)
                // yields an empty string rather than null, while a bad index yields null.

                try
                {
                    CaptureDeviceList.Instance[nicIndex].Open();
                    mac = "MAC: " + CaptureDeviceList.Instance[nicIndex].MacAddress.ToString();
                }
                catch { }

                CaptureDeviceList.Instance[nicIndex].Close();
                return mac;
            }
            else
                return null;
        }

        public static int GetNICIPCount(int nicIndex)
        {
            return 0;
        }

        /// <summary>
        /// Get extension number by MGCP phone MAC address
        /// </summary>
        public static string GetExtByMac(string mac)
        {
            // Strips a three-character prefix such as the "d1@" used for endpoint keys, so
            // "d1@0011AA" is looked up as "0011AA". An unknown MAC returns null.
            if (mac.Contains("@"))
            {
                mac = mac.Remove(0, 3);
            }

            return mgcpPhonesNumbers.Keys.Contains(mac) ? mgcpPhonesNumbers[mac] : null; 

        }

        public static string GetNicFilter()
        {            
            return nicFilter;
        }

        public void SetNIC(int nicIndex)
        {
            this.selectedNic = nicIndex;
        }
        
        public void SetNICByIP(string ipAddr)
        {
            // Not implemented
        }
        
        public void SetPbxIP(string _pbxIP, string _pbxDspIP, string natIP)
        {
            string ip = _pbxIP;
            VoipRecLib.pbxIP = ip;
            // The DSP address defaults to the PBX address and is replaced only by a non-empty
            // value.
            VoipRecLib.pbxDspIP = ip;

            if(!string.IsNullOrEmpty(_pbxDspIP))
            {
                VoipRecLib.pbxDspIP = _pbxDspIP;
            }
            // The parameter shadows the property, hence this.natIP. With no NAT address, the raw
            // DSP argument is stored even when it is empty.
            if(!String.IsNullOrEmpty(natIP))
            {
                this.natIP = natIP;
            }
            else
            {
                this.natIP = _pbxDspIP;
            }
        }

        /// <summary>
        /// Add new MAC-number pair to dictionary.
        /// </summary>
        public void SetMgcpPhonesReference (string mac, string extDN)
        {
            // A MAC that is already present is ignored, keeping its first extension.
            if (!mgcpPhonesNumbers.ContainsKey(mac)) 
            {
                mgcpPhonesNumbers.Add(mac, extDN);
                // An endpoint state kept from before the table was replaced stays as it is.
                if (!endPointStates.ContainsKey("d1@" + mac))
                    endPointStates.Add("d1@" + mac, new MgcpEndPointState { deviceMode = "idle" });
            }
        }

        /// <summary>
        /// Replace old mac-number reference table to the new
        /// </summary>
        public void SetMgcpPhonesReferenceTable(Dictionary<string, string> _mgcpPhoneNumbers)
        {
            // Stores the caller's dictionary itself, so later changes the caller makes to it are
            // seen here. Endpoint states are left unchanged.
            mgcpPhonesNumbers = _mgcpPhoneNumbers;
        }

        public void SetMaxDays(int days)
        {
            // Not implemented
        }

        public void SetRecordOnlyAfterAnswer(bool onlyAfter)
        {
            // Not implemented
        }

        public void SetPauseDTMFKey(char pKey)
        {
            int key;
            switch (pKey)
            {
                // '*' maps to 10 and '#' maps to 11, matching the default of 10 set in the
                // constructor; a digit maps to its value, as DigitDetected compares keys, and any
                // other character (the host's 'N' for none) to -1, which no key matches.
                case '#':
                    key = 11;
                    break;
                case '*':
                    key = 10;
                    break;
                default:
                    key = (int)char.GetNumericValue(pKey);

                    break;
            }
            VoipRecLib.pauseKey = key;
        }

        public void EnableRealTimeSrv(bool enableRts)
        {
            // Not implemented
        }

        public void SetChannelForListening(int chn)
        {
            VoipRecLib.chnNumberForListening = chn;
            // -1 clears the whole listening list, while any other channel is added once without
            // duplicates. chnNumberForListening takes the value in both cases.
            if (chn != -1)
            {
                if(!VoipRecLib.listenedChannelsList.Contains(chn))
                    VoipRecLib.listenedChannelsList.Add(chn);
            }
            else
                VoipRecLib.listenedChannelsList.Clear();
        }
        public void SetChannelForListening(List<int> chnList)
        {
            // Stores the caller's list itself and leaves chnNumberForListening unchanged.
            VoipRecLib.listenedChannelsList = chnList;
        }
        public void StartChanRecording(int ch)
        {
            // Not implemented
        }

        public void StopChanRecording(int ch)
        {
            // Not implemented
        }
       
        #endregion

        #region Dispose members
        public void Dispose()
        {
            // Capture is freed only when this instance started it, so Dispose after a failed or
            // missing InitCapture does nothing, and neither does the finalizer of an engine whose
            // capture was freed (the capture device is shared with the engine that replaced it).
            if(nic0 != null)
                if (nic0.Started && IsCapturing)
                    FreeCapture();
        }
        /// <summary>
        /// Destructors safeguards against scenario when dispose is not explicitly called. However due to timing inconsistencies (it may run even after app shut down) this may not work always.
        /// </summary>
        ~VoipRecLib()
        {
            // Runs on the finalizer thread, which calls the same path as an explicit Dispose.
            Dispose();
        }
        #endregion
    }
}
