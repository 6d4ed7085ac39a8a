/*
 * Wraps a packet-capture recording library for VoIP calls: it configures the library from the
 * recorder settings, hooks static callbacks for each call stage, and relays what they learn
 * through static events that outside code subscribes to. Per-call state lives in the static
 * Channels array, sized in Start to the channel count the library grants, and each callback that
 * reads Channels first checks the index against MaxChanNum. The expected order is constructor,
 * then RunRecorder (which works out DSP addresses, probes the capture device and the records
 * database, then calls Start), then Close or Dispose to unhook the callbacks and release the
 * library. After most call events SetChannelFromCallData rescans every busy channel and fills its
 * recording fields from the raw MGCP or SIP data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

using VRL;
using PacketDotNet;
using BradaTro.Settings;
using BradaTro.Log;
using BradaTro.TCP;
using BradaTro.Call;

using BradaTro.Utilits;
using TcpConsole = BradaTro.TCP.TcpConsole.TcpConsole;

namespace SIP_Recorder
{
    /// <summary>
    /// Almost all state is static, so every Recorder instance shares Channels, settings, MaxChanNum
    /// and the events; building a second instance replaces settings for the first one too.
    /// </summary>
    public class Recorder : IDisposable
    {
        /// <summary>
        /// Caller parts parsed from a SIP channel's CallerIP and CallerID in
        /// SetChannelFromCallData; each SIP channel in the scan overwrites them, so they hold the
        /// last parsed channel's values.
        /// </summary>
        private static string callerIPadr = null;     //splitted ip address and port
        private static string callerIPport = null;    //splitted ip address and port
        private static string callerNameID = null;     //possibly name
        private static string callerNameExt = null;  //possibly number
        /// <summary>
        /// Host part of the caller's SIP URI: the text after '@' up to the next ':'.
        /// </summary>
        private static string callerNameAdr = null;  
        /// <summary>
        /// Port part of the caller's SIP URI: the text between ':' and '&gt;' after the '@'.
        /// </summary>
        private static string callerNamePort = null; 

        /// <summary>
        /// Callee counterparts of the caller fields above, parsed the same way from CalleeIP and
        /// CalleeID.
        /// </summary>
        private static string calleeIPadr = null;     //splitted ip address and port
        private static string calleeIPport = null;    //splitted ip address and port
        private static string calleeNameID = null;     //possibly name
        private static string calleeNameExt = null;  //possibly number
        private static string calleeNameAdr = null;  
        private static string calleeNamePort = null; 

        /// <summary>
        /// Matches any four-digit run from 5000 to 5099; the pattern is not anchored, so a longer
        /// number such as 15050 also matches on its 5050.
        /// </summary>
        private static Regex regSipServerPort = new Regex(@"([5][0][0-9][0-9])");
        /// <summary>
        /// Matches any five-digit run from 35000 to 35099, again unanchored.
        /// </summary>
        private static Regex regSipClientPort = new Regex(@"([3][5][0][0-9][0-9])");

        /// <summary>
        /// Created in the constructor; the array-imbalance handler queues its alarm mail only while
        /// this is non-null, although it adds to the static PlanedActions.ActionList.
        /// </summary>
        public static PlanedActions planedActions = null;
        /// <summary>
        /// Static events shared by all instances; the call callbacks raise EvtNewCallDetails
        /// directly, so it needs a subscriber before capture starts.
        /// </summary>
        public static event CallDetailsHandler EvtNewCallDetails = null;
        public static event ListenedUdpPacketReceived EvtListenedPacketReceived = null;
        public static event CallSynchronized EventCallSynchronized = null;
        /// <summary>
        /// Several methods call ErrorEvent.Invoke without a null check, so a handler has to be
        /// attached before constructing the recorder or calling RunRecorder; OnError is the checked
        /// path.
        /// </summary>
        public static event ErrorsHandler ErrorEvent = null;

        /// <summary>
        /// DSP addresses that RunRecorder rebuilds on each run when usePBX is set: the four
        /// configured PBX_DSP_IP values, or four addresses counted up from PBX_IP.
        /// </summary>
        private static List<string> dspAddresses = new List<string>();
        /// <summary>
        /// Field separator for the trunks file, whose lines GetTrunk reads as trunk number first
        /// and linked number second.
        /// </summary>
        private static char separator = ';';

        //#####################################################
        //PRIVATE METHODS
        //#####################################################  

        ///-----------------------------------------------------------------
        public static void SetChannelFromCallData(string protocol, string state = "")
        {
            // step records the last checkpoint reached and indexi the channel being handled, so
            // the catch block can say where a parse failed.
            int step = 0;
            int indexi = -1;
            string ipAdrsStr = "";
            // Builds the pattern "\".*?\"", a lazy match for a quoted display name such as "Desk"
            // in a SIP From or To header.
            StringBuilder regSipClntName = new StringBuilder();
            regSipClntName.Append('\"').Append(@".*?").Append('\"');
            try
            {
                // Scans every channel, not only the one that raised the event; each channel is
                // handled by its own protocol field, and the protocol argument does not select
                // anything.
                for (int i = 0; i < MaxChanNum; i++)
                {
                    indexi = i;
                    // A channel with no CallerIP is treated as free and skipped.
                    if (string.IsNullOrWhiteSpace(Channels[i].CallerIP)) continue;
                    step = 10;
                    // PORT_ID is 1000 plus the index, so index 3 gets 1003; it is set before the
                    // IsSynchronized check, so synchronized channels still get it.
                    Channels[i].PORT_ID = (1000 + i);
                    // Synchronized channels keep the fields already set and are not parsed again.
                    if (Channels[i].IsSynchronized) continue;

                    step = 20;
                    // Compared in lower case, so the "MGCP" string sent by cbCallOffered matches
                    // here.
                    if (Channels[i].protocol.ToLower() == "mgcp")//i.e. DSP(switch) terminated call
                    {
                        step = 3;

                        TcpConsole.WriteLine("\r\nSetting MGCP Channel for channel index: " + i.ToString() + " from " + state + " event.\r\n");
                        step = 4;
                        // Outbound: the callee side is the dialed number and the caller side
                        // becomes the extension; trimming whitespace and a trailing ':' turns
                        // "201:" into "201".
                        if (Channels[i].CallDir == (int)Vr2Directions.Outbound)
                        {
                            step = 5;
                            Channels[i].DIALED_NUMBER = Channels[i].CalleeID?.Trim().TrimEnd(':'); //in this case Callee ID is full SIP Addr
                            step = 51;
                            TcpConsole.WriteLine("Outgoing call. Received Caller ID(further EXT): " + Channels[i].CallerID?.Trim().TrimEnd(':') + "\nEXT before: " + Channels[i].EXT + "\n");
                            Channels[i].EXT = Channels[i].CallerID?.Trim().TrimEnd(':');
                        }
                        // Inbound is the reverse: the caller becomes CALLER_ID and the callee
                        // becomes the extension. These lines have no null-conditional, so a null
                        // CallerID or CalleeID throws, and the catch block logs step 6 or 61.
                        if (Channels[i].CallDir == (int)Vr2Directions.Inbound)
                        {
                            step = 6;
                            Channels[i].CALLER_ID = Channels[i].CallerID.Trim().TrimEnd(':');
                            step = 61;
                            TcpConsole.WriteLine("Incoming call. Received Caller ID(further EXT): " + Channels[i].CalleeID?.Trim().TrimEnd(':') + "\nEXT before: " + Channels[i].EXT + "\n");
                            Channels[i].EXT = Channels[i].CalleeID.Trim().TrimEnd(':');
                        }
                        step = 7;
                        // DIRECTION takes the raw CallDir for both MGCP directions and for any
                        // other value.
                        Channels[i].DIRECTION = Channels[i].CallDir;
                        step = 71;
                        if (Channels[i].ModTag)
                        {
                            step = 71;
                            // This is only set once ModTag is true, which happens in the
                            // connected, updated and in-progress callbacks. It holds milliseconds
                            // from InitTime to ConnectTime: InitTime 10:00:00.000 and ConnectTime
                            // 10:00:04.250 give 4250.
                            Channels[i].ConversationStart = (int)(Channels[i].ConnectTime - Channels[i].InitTime).TotalMilliseconds;
                        }
                    }
                    step = 8000;
                    // SIP channels are split into the caller and callee fields above; each split
                    // or regex step below has its own step number for the error log.
                    if (Channels[i].protocol.ToLower() == "sip")
                    {
                        TcpConsole.WriteLine("\r\nSetting SIP Channel for channel index: " + i.ToString() + " from " + state + " event.\r\n");
                        step = 8001;
                        callerIPadr = Channels[i].CallerIP.Split(':')[0];
                        callerIPport = Channels[i].CallerIP.Split(':')[1];
                        step = 8002;
                        // Groups[0] is the whole match, quotes included, so they are trimmed off;
                        // with several quoted strings each match overwrites the last, so the last
                        // one wins.
                        foreach (Match match in Regex.Matches(Channels[i].CallerID, regSipClntName.ToString()))
                        {
                            if (match.Groups.Count > 0)
                            {
                                callerNameID = match.Groups[0].Value.TrimStart('\"').TrimEnd('\"');
                            }
                        }
                        step = 8003;
                        foreach (Match match in Regex.Matches(Channels[i].CallerID, "sip:(.*?)@"))
                        {
                            if (match.Groups.Count > 0)
                            {
                                callerNameExt = match.Groups[0].Value.Replace("sip:", "").TrimEnd('@').Replace("%23", "");
                            }
                        }
                        step = 8004;
                        if (Channels[i].CallerID.Split('@').Length > 1)
                            ipAdrsStr = Channels[i].CallerID.Split('@')[1];
                        step = 8005;
                        foreach (Match match in Regex.Matches(ipAdrsStr, "(.*?):"))
                        {
                            if (match.Groups.Count > 0)
                            {
                                callerNameAdr = match.Groups[0].Value.TrimStart('@').TrimEnd(':');
                            }
                        }
                        // ":(.*?)>" on the same text matches ":5060>", giving the port "5060".
                        foreach (Match match in Regex.Matches(ipAdrsStr, ":(.*?)>"))
                        {
                            if (match.Groups.Count > 0)
                            {
                                callerNamePort = match.Groups[0].Value.TrimStart(':').TrimEnd('>');
                            }
                        }
                        step = 8006;
                        // The callee side repeats the caller parsing on CalleeIP and CalleeID; the
                        // separate step numbers for the address and the port show in the log which
                        // split failed.
                        calleeIPadr = Channels[i].CalleeIP.Split(':')[0];
                        step = 8007;
                        calleeIPport = Channels[i].CalleeIP.Split(':')[1];
                        step = 8008;
                        foreach (Match match in Regex.Matches(Channels[i].CalleeID, regSipClntName.ToString()))
                        {
                            if (match.Groups.Count > 0)
                            {
                                calleeNameID = match.Groups[0].Value.TrimStart('\"').TrimEnd('\"');
                            }
                        }
                        step = 8009;
                        foreach (Match match in Regex.Matches(Channels[i].CalleeID, "sip:(.*?)@"))
                        {
                            if (match.Groups.Count > 0)
                            {
                                calleeNameExt = match.Groups[0].Value.Replace("sip:", "").TrimEnd('@').Replace("%23", "");
                            }
                        }

                        step = 8010;
                        // If CalleeID has no '@', ipAdrsStr still holds the caller's host text, so
                        // the callee host and port fields are taken from it.
                        if (Channels[i].CalleeID.Split('@').Length > 1)
                            ipAdrsStr = Channels[i].CalleeID.Split('@')[1];
                        step = 8011;
                        foreach (Match match in Regex.Matches(ipAdrsStr, "(.*?):"))
                        {
                            if (match.Groups.Count > 0)
                            {
                                calleeNameAdr = match.Groups[0].Value.TrimStart('@').TrimEnd(':');
                            }
                        }
                        step = 8012;
                        foreach (Match match in Regex.Matches(ipAdrsStr, ":(.*?)>"))
                        {
                            if (match.Groups.Count > 0)
                            {
                                calleeNamePort = match.Groups[0].Value.TrimStart(':').TrimEnd('>');
                            }
                        }
                        step = 9000;
                        // The resolver is built from the settings, the channel and its index but
                        // is not kept, so whatever it does happens inside its constructor.
                        SipDirectionResolver sipDirRes = new SipDirectionResolver(settings, Channels[i], i);
                    }
                }
            }
            catch (Exception e)
            {
                // The try wraps the whole loop, so an exception on one channel stops the scan for
                // the channels after it; the step, index and channel count go to
                // errorsrecorder.txt.
                LogUtils.WriteErrLog(e, "[SetChannelFromCallData] At step: " + step.ToString() + "\nChannel Index: " + indexi + "\nMaxChannels: " + MaxChanNum + "\n" + e.StackTrace, true, "errorsrecorder.txt");
            }
        }
        /// <summary>
        /// Returns 0 when the records database opens and its insert command can be built, -1 when
        /// the file is missing or unreadable; as side effects it sets connectionString and
        /// InsertCommand.
        /// </summary>
        private static int GetDatatableSchema()
        {
            string path = "";
            if (!File.Exists(settings.records_path))
            {
                // A missing file is reported here; RunRecorder stops on the -1.
                ErrorEvent.Invoke("Records DB file not found:\r\n" + settings.records_path);
                return -1;
            }
            else
            {
                path = settings.records_path;
                // A path starting with "\\" gets a second "\\" put in front, so "\\srv\rec.db" is
                // written as "\\\\srv\rec.db" in the connection string; the password is left
                // empty.
                connectionString = "Data Source = " + (path.StartsWith(@"\\") ? @"\\" + path : path) + ";" + "Version = 3;Password=";
                // The query only lets the command builder read the table's columns; LIMIT 1 keeps
                // it to at most one row.
                string selectPattern = "SELECT * FROM records ORDER BY 'ID' LIMIT 1";
                try
                {
                    using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (DataTable recordsTable = new DataTable("records"))
                        {
                            using (SQLiteCommandBuilder cb = new SQLiteCommandBuilder(new SQLiteDataAdapter(selectPattern, conn)))
                            {
                                // GetInsertCommand(true) names the parameters after the columns
                                // rather than by position; only the SQL text is kept, and the
                                // builder, adapter and connection are disposed afterwards.
                                InsertCommand = cb.GetInsertCommand(true).CommandText;
                                return 0;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // RunRecorder stops on -1, so the reason is reported first.
                    OnError("Records DB not readable:\r\n" + settings.records_path + "\r\n" + e.Message);
                    return -1;
                }
            }
        }

        //########
        public static int GetTrunk(string linkedNr)//the number used to set up link
        {
            // Reads the trunks file line by line and returns the first field of the first line
            // whose second field equals linkedNr exactly; "12;5551000" with linkedNr "5551000"
            // gives 12. Returns -1 if the file is missing or nothing matches.
            TcpConsole.WriteLine("\r\nTrying to find TRUNK mathcing to number: " + linkedNr + " in file:\r\n" + trunksFileName);
            if (File.Exists(trunksFileName))
            {
                using (StreamReader sr = new StreamReader(trunksFileName, Encoding.UTF8))
                {
                    string line = "";
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        // Lines without a separator are skipped; the comparison is exact and
                        // case-sensitive with no trimming, so "12; 5551000" does not match.
                        if (line.Split(separator).Length > 1 && line.Split(separator)[1] == linkedNr)
                        {
                            TcpConsole.WriteLine("\r\nTRUNK mathcing to number: " + linkedNr + " found: " + Convert.ToInt16(line.Split(separator)[0]));
                            // Convert.ToInt16 throws on a non-numeric trunk field or on a value
                            // above 32767, and nothing in this method catches it.
                            return Convert.ToInt16(line.Split(separator)[0]);
                        }
                    }
                }
            }
            return -1;
        }
        //########
        public static void On_EvtNewCallDetails(SipStates state, int ChanIndex, string protocol, string CallerIP, string CallerID,
                                             string CalleeIP, string CalleeID, string UniqueID,
                                             string AudioFile, string s64, int CallDir, string DTMFstr, long records, DateTime connectTime)
        {
            // LastCallTimestamp is set even when nobody subscribes; only callers of this wrapper
            // update it, and most callbacks raise EvtNewCallDetails directly instead.
            LastCallTimestamp = DateTime.Now;
            if (EvtNewCallDetails != null) EvtNewCallDetails(state, ChanIndex, protocol, CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, s64, CallDir, DTMFstr, records, connectTime);
        }
        //########
        public static void On_EvtListenedPacketReceived(int chanIdx, int direction, byte[] payload)
        {
            // The payload comes from cbAudioBuffer with the channel index and direction already
            // packed into its first two bytes.
            if (EvtListenedPacketReceived != null) EvtListenedPacketReceived(chanIdx, direction, payload);
        }
        //########
        public static void On_EventCallSynchronized(long parentCallNr, string audioFile, string uniqueID)
        {
            // Null-checked relay, so it does nothing when no handler is attached.
            if (EventCallSynchronized != null) EventCallSynchronized(parentCallNr, audioFile, uniqueID);
        }
        //########
        public static void OnError(string errorDescription)
        {
            if (ErrorEvent != null) ErrorEvent(errorDescription);
        }
        ///-----------------------------------------------------------------
        public void SynchronizeCallWithBralerio(RecitSynchroData rsd, bool localCallEnabled, string repliedToCommand)
        {
            // A fresh CallSynchro does the work on each call, so Recorder keeps no synchronization
            // state between calls.
            CallSynchro cs = new CallSynchro();
            cs.SynchronizeCallWithBralerio(rsd, localCallEnabled, repliedToCommand);
        }
        //#####################################################
        //EVENTS
        //#####################################################
        private void VoipRecLib_EvtArrayItemCleared()
        {
            // A new CheckArrays snapshot is taken each time an item is cleared; any nonzero
            // freeIndexesCount counts as an imbalance between the library's index tables.
            CheckArrays chta = new CheckArrays();
            if (chta.freeIndexesCount != 0)
            {
                TcpConsole.WriteLine(new string('*', 45) + "\r\nAlarm! Arrays disbalance: " + chta.freeIndexesCount + "\r\n" + chta.indexes + "\r\n" + chta.channels + "\r\n" +
                    chta.sipConns + "\r\n" + chta.mgcpConns + "\r\n" +
                    new string('*', 45));
                // The same report goes to capturedStates.txt, so it is kept even when mail is off
                // or no recipients are found.
                LogUtils.WriteLog("Captured Disbalance\r\n",
                    new string('*', 45) + "\r\nAlarm! Arrays disbalance: " + chta.freeIndexesCount + "\r\n" + chta.indexes + "\r\n" + chta.channels + "\r\n" +
                    chta.sipConns + "\r\n" + chta.mgcpConns + "\r\n" +
                    new string('*', 45), true, "capturedStates.txt");
                if (settings.sendEmailErrorNotifications)
                {
                    string[] lst = Mailer.PopulateTechniciansEmailAddresses(settings, DateTime.Now).ToArray();
                    // With no technician addresses for the current time, the method returns after
                    // logging and no mail is queued.
                    if (lst.Length == 0) return;
                    // The mail's new Guid is reused below as the action id, so the queued action
                    // and its mail share one identifier.
                    MailArguments ma = new MailArguments()
                    {
                        emailDestinations = lst,
                        fromDisplayName = "recit.telemetry@telemetry.example",
                        subj = "RecIt Notification. DateTime: " + DateTime.Now.ToString(),
                        body = "You are subscribed for Recit(VoIP Recorder Software) telemetry notifications.\r\n" +
                               "In order to unsubscribe refer to support@telemetry.example.\r\n\r\n" +
                               "NOTIFICATION:\r\n" +
                               "ARRAYS DISBALANCE:" +
                               "\r\n\r\nSIP Connections: " + VoipRecLib.sipConnections.Count +
                               "\r\nMGCP Connections: " + VoipRecLib.mgcpConnections.Count +
                               "\r\n\r\nConections: " + chta.connectionsArrayCount +
                               "\r\nChannels: " + chta.vr2channelsCount,
                        smtp_local = true,
                        id = Guid.NewGuid(),
                    };
                    // The mail is only queued here, added as not started and not completed with
                    // the sendAlarmByEmail type; sending it is left to whatever processes the
                    // action list.
                    if (planedActions != null)
                    {
                        PlanedActions.ActionList.Add(new P_Action()
                        {
                            ActionName = "SendAlarmAction",
                            id = ma.id,
                            ActionStartTime = DateTime.Now,
                            IsCompleted = false,
                            InProgress = false,
                            ActionArgument = new ActionArguments() { ActionArgument = ma, actionType = ActionTypes.sendAlarmByEmail }
                        });
                        TcpConsole.WriteLine("New mail action added to planned action list.\r\nID: " + ma.id.ToString());
                    }

                }
            }
        }
        /// <summary>
        /// First event of a call: binds the library's connection object by connectionID, stores the
        /// raw addresses and ids, sets the start time and status, then reruns
        /// SetChannelFromCallData and reports OnCallOffered. Indexes outside 0..MaxChanNum-1 are
        /// ignored without any message.
        /// </summary>
        public static void cbCallOffered(int ChanIndex, string protocol, string CallerIP, string CallerID,
                    string CalleeIP, string CalleeID, DateTime InitTime, string UniqueID,
                    string AudioFile, int CallDir, string connectionID, string comment)
        {
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];

                // Here protocol is compared case-sensitively, so only "SIP" and "MGCP" bind a
                // connection object.
                if (protocol == "SIP") vr2ch.sipConnection = VoipRecLib.sipConnections[connectionID];
                if (protocol == "MGCP") vr2ch.mgcpConnection = VoipRecLib.mgcpConnections[connectionID];

                TcpConsole.WriteLine("\r\nOn Call Offered Event Processing for channel index: " + ChanIndex + " protocol: " + protocol + "\r\n");
                vr2ch.protocol = protocol;
                // Must come before SetChannelFromCallData, which treats a channel as busy only
                // once CallerIP is set.
                SetGlobalChannelParams(CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, vr2ch);
                if (protocol == "SIP")
                {
                    // SIP calls take the local clock; other protocols keep the InitTime the
                    // library supplied.
                    vr2ch.InitTime = DateTime.Now; //invite is given on CallOffered event, chan index already defined
                }
                else
                {
                    vr2ch.InitTime = InitTime;
                }
                vr2ch.CallDir = CallDir;
                vr2ch.ChanStatus = (int)Vr2ChStates.chStCallOffered;
                vr2ch.COMMENT = comment;
                // Rescans all channels, so other busy channels get their fields refreshed too.
                SetChannelFromCallData(protocol, SipStates.OnCallOffered.ToString());
                
                new PrintChannel(vr2ch);
                // s64 is still empty at this stage and the time passed is the current time.
                EvtNewCallDetails(SipStates.OnCallOffered, ChanIndex, protocol, CallerIP, CallerID,
                        CalleeIP, CalleeID, UniqueID, AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, DateTime.Now);
            }
        }
        //#########################
        public static void cbCallConnected(int ChanIndex, string protocol, string CallerIP, string CallerID,
                            string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID,
                            string AudioFile, int CallDir)
        {
            // Connected: refreshes the raw fields, stamps ConnectTime from the local clock (the
            // ConnectTime argument is only used in the comparison below), and marks the channel
            // connected.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                TcpConsole.WriteLine("\r\nOn Call Connected Event Processing for channel index: " + ChanIndex + " protocol: " + protocol + "\r\n");
                SetGlobalChannelParams(CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, vr2ch);
                vr2ch.ConnectTime = DateTime.Now;
                // Equal library times mean the call was first seen at connect; InitTime is then
                // set just after ConnectTime, so ConversationStart comes out near 0 ms instead of
                // counting from an older start.
                if(InitTime == ConnectTime)
                {
                    vr2ch.InitTime = DateTime.Now;
                }
                vr2ch.ChanStatus = (int)Vr2ChStates.chStCallConnected;
                vr2ch.CallConnected = true;
                // ModTag lets SetChannelFromCallData compute ConversationStart and keeps
                // cbCallIdle from filling and reporting the call a second time.
                vr2ch.ModTag = true;
                SetChannelFromCallData(protocol, SipStates.OnCallConnected.ToString());
                new PrintChannel(vr2ch);
                EvtNewCallDetails(SipStates.OnCallConnected, ChanIndex, protocol, CallerIP, CallerID,
                        CalleeIP, CalleeID, UniqueID, AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, vr2ch.ConnectTime);
            }
        }
        //#########################################################
        public static void cbCallUpdated(int ChanIndex, string protocol, string CallerIP, string CallerID,
                                        string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID,
                                        string AudioFile, int CallDir, string comment)
        {
            // Updated: like connected, but it leaves ConnectTime and InitTime as earlier events
            // set them and stores the comment.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                SetGlobalChannelParams(CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, vr2ch);
                vr2ch.ChanStatus = (int)Vr2ChStates.chStCallConnected;
                vr2ch.CallConnected = true;
                vr2ch.ModTag = true;
                vr2ch.COMMENT = comment;
                SetChannelFromCallData(protocol, SipStates.OnCallUpdated.ToString());
                new PrintChannel(vr2ch);
                // Reported as CallUpdated, while the rescan above logs the OnCallUpdated name.
                EvtNewCallDetails(SipStates.CallUpdated, ChanIndex, protocol, CallerIP, CallerID,
                        CalleeIP, CalleeID, UniqueID, AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, vr2ch.ConnectTime);
            }
        }
        //#########################################################
        public static void cbCallInProgress(int ChanIndex, string protocol, string CallerIP, string CallerID,
                                            string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID,
                                            string AudioFile, int CallDir)
        {
            // In progress: same steps as connected, without printing the channel; the rescan gets
            // no state name, so its log line shows an empty event name.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                SetGlobalChannelParams(CallerIP, CallerID, CalleeIP, CalleeID, UniqueID, AudioFile, vr2ch);
                vr2ch.ConnectTime = DateTime.Now;
                if (InitTime == ConnectTime)
                {
                    vr2ch.InitTime = DateTime.Now;
                }
                vr2ch.ChanStatus = (int)Vr2ChStates.chStCallConnected;
                vr2ch.CallConnected = true;
                vr2ch.ModTag = true;
                SetChannelFromCallData(protocol);
                EvtNewCallDetails(SipStates.CallInProgress, ChanIndex, protocol, CallerIP, CallerID,
                        CalleeIP, CalleeID, UniqueID, AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, vr2ch.ConnectTime);
            }
        }
        //#######################################################
        public static void cbCallIdle(int ChanIndex, string protocol, string CallerIP, string CallerID,
                                      string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, DateTime EndTime,
                                      string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr)
        {
            // Idle ends the call on this channel: status goes to idle, an unreported call is
            // reported, then the channel is reset.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                vr2ch.ChanStatus = (int)Vr2ChStates.chStCallIdle;
                // Only calls that never reached connected, updated or in progress (ModTag still
                // false) get their fields filled and an OnCallIdle report here, with records set
                // to 0.
                if (!vr2ch.ModTag)
                {
                    SetChannelFromCallData(protocol);
                    On_EvtNewCallDetails(SipStates.OnCallIdle, ChanIndex, protocol, CallerIP, CallerID,
                        CalleeIP, CalleeID, UniqueID, AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, 0, vr2ch.ConnectTime);
                }
                // Reset comes last, so the report above still reads the channel's values.
                Channels[ChanIndex].Reset(ChanIndex);
            }
        }

        public static void cbCallSIPInfo(int ChanIndex, string protocol, string CallerIP, string CallerID,
                                         string CalleeIP, string CalleeID, string UniqueID,
                                         string RequestURI, string ContactAddr, string PAssertedIdentity, string PChargingVector,
                                         string SIPCallID, string SIPInviteMsg)
        {

        }
        //#######################################################
        public static void cbCallInfo(int ChanIndex, string protocol, string CallerIP, string CallerID,
                                      string CalleeIP, string CalleeID, string UniqueID,
                                      string AudioFile, int CallDir)
        {
        }
        //#########################################################
        public static void cbCallDTMF(int ChanIndex, string protocol, string KeyPressed, string DTMFStr)
        {
            // Stores the digits and reports OnDtmfReceived with the channel's stored addresses
            // rather than fresh ones from the library.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                // A channel whose status is chStRecordWaiting drops the digit and raises nothing.
                if (vr2ch.ChanStatus == (int)Vr2ChStates.chStRecordWaiting)
                {
                    return;
                }
                // The stored string is replaced, not appended to, so the library's DTMFStr is
                // taken as the whole record.
                vr2ch.DTMFStr = DTMFStr;
                EvtNewCallDetails(SipStates.OnDtmfReceived, ChanIndex, protocol, vr2ch.CallerIP, vr2ch.CallerID,
                        vr2ch.CalleeIP, vr2ch.CalleeID, vr2ch.UniqueID, vr2ch.AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, vr2ch.ConnectTime);
            }
        }
        //#####################################################
        public static void cbAudioBuffer(int ChanIndex, string protocol, string UniqueID, int Direction, UdpPacket udpPacket)
        {
            // Packs the channel index and direction into single bytes in front of the RTP payload;
            // a 160-byte payload on channel 3, direction 1 gives 162 bytes starting 3, 1.
            // Convert.ToByte throws for values outside 0..255, and this method does not check the
            // index against MaxChanNum.
            byte chidx = Convert.ToByte(ChanIndex);
            byte dir = Convert.ToByte(Direction);
            byte[] payload = new byte[udpPacket.PayloadData.Length + 2];
            payload[0] = chidx;
            payload[1] = dir;
            Array.Copy(udpPacket.PayloadData, 0, payload, 2, udpPacket.PayloadData.Length);
            On_EvtListenedPacketReceived(ChanIndex, Direction, payload);
        } 
        //#####################################################
        public static VR2Channel cbStartRecord(int ChanIndex)
        {
            // Called when recording begins: it returns a clone of the channel for the library to
            // record with, so the live channel can be reset by cbCallIdle while the copy's
            // recording goes on. Returns null for an out-of-range index.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                // EndTime is stamped on the live channel before cloning, so the copy carries it.
                vr2ch.EndTime = DateTime.Now;
                //COPY VR2CHANNEL OBJECT
                VR2Channel vr2chCopy = (VR2Channel)Channels[ChanIndex].Clone();

                TcpConsole.WriteLine("\r\nProtocol: " + Channels[ChanIndex].protocol + "\r\nReturn channel copy to " +
                    Channels[ChanIndex].protocol + " connection.\r\n");

                new PrintChannel(vr2chCopy);

                // Only the copy is marked chStRecordWaiting; the live channel keeps its status.
                vr2chCopy.ChanStatus = (int)Vr2ChStates.chStRecordWaiting;

                EvtNewCallDetails(SipStates.StartRecord, ChanIndex, vr2chCopy.protocol, vr2chCopy.CallerIP, vr2chCopy.CallerID,
                    vr2chCopy.CalleeIP, vr2chCopy.CalleeID, vr2chCopy.UniqueID, vr2chCopy.AudioFile, "", vr2chCopy.DIRECTION, vr2chCopy.DTMFStr, vr2chCopy.CallDir, vr2chCopy.ConnectTime);
                return vr2chCopy;
            }
            else return null;
        }
        //#####################################################
        public static void cbCallRecordCompleted(object vr2Cchannel, int ChanIndex, string protocol, TimeSpan wavTotalTime)
        {
            // Receives back the copy handed out by cbStartRecord; the using block disposes it once
            // conversion returns, so the copy must not be used after this callback.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                using (VR2Channel vr2ch = (VR2Channel)vr2Cchannel)
                {
                    // RecordComplete is the first report to carry the copy's s64 value.
                    EvtNewCallDetails(SipStates.RecordComplete, ChanIndex, protocol, vr2ch.CallerIP, vr2ch.CallerID,
                        vr2ch.CalleeIP, vr2ch.CalleeID, vr2ch.UniqueID, vr2ch.AudioFile, vr2ch.s64, vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, vr2ch.ConnectTime);
                    TcpConsole.WriteLine("\r\nProtocol: " + protocol + "\r\nRaw File has been written. Starting audio convertion for channel:\r\n");
                    new PrintChannel(vr2ch);
                    // Conversion runs inside the using block, after RecordComplete has been
                    // reported.
                    vr2ch.ConvertAudioFormat(ChanIndex, vr2ch.protocol, wavTotalTime);
                }
            }
        }

        public static void cbCallExpired(int ChanIndex, string protocol)
        {
            // Reports Expired with the current time and leaves the channel as it is.
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                EvtNewCallDetails(SipStates.Expired, ChanIndex, protocol, vr2ch.CallerIP, vr2ch.CallerID,
                    vr2ch.CalleeIP, vr2ch.CalleeID, vr2ch.UniqueID, vr2ch.AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, DateTime.Now);
            }
        }
        //#####################################################
        //MAKE FILENAME BUT NOT REMEMBER IT
        private string cbGetWavFileName(int ChanIndex, string protocol, string uniqueID, string CallerID, string CalleeID)
        {
            // Builds "0" + (index + 1000) + "_yyyyMMdd_HHmmss": channel 5 at 14:03:27 gives
            // "01005_<yyyyMMdd>_140327". Only the index and the clock are used, so two requests
            // for one channel in the same second get the same name.
            string fileIndex = (ChanIndex + 1000).ToString().Insert(0, "0");
            string currDate = DateTime.Now.Date.ToString("yyyyMMdd").Insert(0, "_");
            // TimeOfDay text such as "14:03:27.1234567" loses its colons to give "140327.1234567",
            // and Remove(6) keeps "140327".
            string toCut = DateTime.Now.TimeOfDay.ToString().Replace(":", "").Remove(6).Insert(0, "_");
            string file_name = fileIndex + currDate + toCut;
            return file_name;
        }
        private string On_EvtGetRawDataFileName(int ChanIndex, string protocol, string uniqueID, string CallerID, string CalleeID)
        {
            // Same scheme as the wav name, so raw and wav files for one call match when both are
            // requested in the same second.
            string fileIndex = (ChanIndex + 1000).ToString().Insert(0, "0");
            string currDate = DateTime.Now.Date.ToString("yyyyMMdd").Insert(0, "_");
            string toCut = DateTime.Now.TimeOfDay.ToString().Replace(":", "").Remove(6).Insert(0, "_");
            string file_name = fileIndex + currDate + toCut;
            return file_name;
        }
        //#####################################################
        //PUBLIC METHODS
        //#####################################################
        public static string InsertCommand { get; set; }
        /// <summary>
        /// Set when Start finishes and on each call-details report sent through
        /// On_EvtNewCallDetails.
        /// </summary>
        public static DateTime LastCallTimestamp { get; set; }
        public VoipRecLib vrl = null; //MAIN WORKING OBJECT
        /// <summary>
        /// Created in the constructor.
        /// </summary>
        public SipFilters sipFilters = null;

        /// <summary>
        /// Forwards to the library object, so it throws if vrl is null.
        /// </summary>
        public Tuple<string, int[], BradaTro.Settings.Options[]> license { get { return vrl.license; } set { vrl.license = value; } }
        /// <summary>
        /// Created by ProbeMNT only when useMntAsMirror is set; otherwise it stays null.
        /// </summary>
        public MNTasMirror mnt_mirror = null;
        /// <summary>
        /// Sets the working directory to the application folder so relative files resolve there,
        /// rebuilds the two lookup file paths, stores the settings statically, creates the library
        /// object and hooks its initialization-error event, then probes the mirror without starting
        /// the periodic telnet.
        /// </summary>
        public Recorder(RecSettings _settings, string psw)
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ipPhponesFileName = AppDomain.CurrentDomain.BaseDirectory + "ipphones.bns";
            trunksFileName = AppDomain.CurrentDomain.BaseDirectory + "trunks.bns";
            settings = _settings;
            planedActions = new PlanedActions();     
            sipFilters = new SipFilters();       
            vrl = new VoipRecLib(settings.errorLogFile, settings.logLevel);
            // Hooked only after the library object exists, so just errors from later library calls
            // reach ErrorEvent.
            vrl.EvtInitializationError += new InittializationErrorHandler(Vrl_EvtInitializationError);
            
            ProbeMNT(psw);
        }
        private void Vrl_EvtInitializationError(string errorMessage)
        {
            // Invoked without a null check, like the other direct ErrorEvent calls.
            ErrorEvent.Invoke("VRL Initialization Error. " + errorMessage);
        }
        public bool licensed = false;
        /// <summary>
        /// Each call replaces mnt_mirror with one built from the settings and psw passed through
        /// EnrDcr.DcrResult; periodic also runs its RunTelnet. Nothing happens when useMntAsMirror
        /// is off.
        /// </summary>
        public void ProbeMNT(string psw,bool periodic=false)
        {
            if (settings.useMntAsMirror)
            {
                mnt_mirror = new MNTasMirror(settings,EnrDcr.DcrResult(psw));
                if (periodic) mnt_mirror.RunTelnet();
            }
        }
        /// <summary>
        /// The finalizer goes through Dispose to Close, and Close suppresses finalization, so an
        /// explicit Close keeps it from running again.
        /// </summary>
        ~Recorder() { Dispose(); }

        public static RecSettings settings;
        /// <summary>
        /// 0 until Start sets it from the library's granted count; RunRecorder sets it back to 0
        /// first, so callbacks arriving in between fail their range checks and are ignored.
        /// </summary>
        public static int MaxChanNum = 0;
        /// <summary>
        /// After Start its length equals MaxChanNum, one VR2Channel per index.
        /// </summary>
        public static VR2Channel[] Channels = null;
        /// <summary>
        /// True only after capture has started; Recorder_Unload checks it and rStop clears it.
        /// </summary>
        public bool Started = false;
        /// <summary>
        /// Set by GetDatatableSchema.
        /// </summary>
        internal static string connectionString;
        private static string dspAddress;//defines dsp address for DSP(switch) terminated calls according to PBX address set in the root manual settings file
                
        //#####################################################
        //METHODS
        //#####################################################
        public void RunRecorder()
        {
            // When usePBX is set, works out the DSP addresses for switch-terminated calls before
            // the library is told the PBX address.
            if (settings.usePBX)    
            {
                dspAddresses.Clear();
                if (!string.IsNullOrEmpty(settings.PBX_DSP_IP))
                {
                    string[] ipDSParr = settings.PBX_DSP_IP.Split('.');
                    string[] ipPBXarr = settings.PBX_IP.Split('.');
                    if (ipDSParr[0] == ipPBXarr[0] && ipDSParr[1] == ipPBXarr[1] && ipDSParr[2] == ipPBXarr[2])
                    {
                        dspAddress = settings.PBX_DSP_IP;
                        dspAddresses.Add(settings.PBX_DSP_IP);
                        dspAddresses.Add(settings.PBX_DSP_IP1);
                        dspAddresses.Add(settings.PBX_DSP_IP2);
                        dspAddresses.Add(settings.PBX_DSP_IP3);
                    }
                }
                // dspAddress is static and not cleared here, so a value from an earlier run
                // carries over and skips this fallback.
                if (string.IsNullOrEmpty(dspAddress))
                {
                    string dspAddr = (Convert.ToInt16(settings.PBX_IP.Split('.')[3]) + 1).ToString();
                    string[] ipPBXarr = settings.PBX_IP.Split('.');
                    ipPBXarr[3] = dspAddr;
                    dspAddress = ipPBXarr[0] + "." + ipPBXarr[1] + "." + ipPBXarr[2] + "." + ipPBXarr[3];
                    for(int i=0;i<4;i++)
                    {
                        string st = (Convert.ToInt16(settings.PBX_IP.Split('.')[3]) + 1+i).ToString();
                        string[] spbxarr = settings.PBX_IP.Split('.');
                        spbxarr[3] = st;
                        dspAddresses.Add(spbxarr[0] + "." + spbxarr[1] + "." + spbxarr[2] + "." + spbxarr[3]);
                    }
                }
            }
            // Runs whether or not usePBX is set; with NAT off, an empty string is passed instead
            // of the substitution IP.
            vrl.SetPbxIP(settings.PBX_IP, dspAddress, settings.useNAT ? settings.natSubstituitionIP : string.Empty);
            Started = false;
            // Recorder_Loaded probes the capture device before the database check and Start.
            if (!Recorder_Loaded())
            {
                ErrorEvent.Invoke("Couldn't start recorder! NIC not initialized.");
                return;
            }
            else
            {
                if (GetDatatableSchema() == -1) return;//NO FILE TO WRITE
                // Clears the previous channel count and array before Start rebuilds them.
                MaxChanNum = 0;
                Channels = null;
                Start();
            }
        }
        /// <summary>
        /// Probes capture on device 0 and frees it again, then checks the configured NIC index
        /// against the NIC count. An out-of-range index is changed to 0 in memory only, and if any
        /// NIC exists the method returns true whatever the probe returned; with 2 NICs and index 2
        /// the message gives maximum allowed 1.
        /// </summary>
        private bool Recorder_Loaded()
        {
            bool result = false;
            try
            {
                result = vrl.InitCapture(0);
            }
            catch (Exception)
            {
                // Any exception from the probe is reported as missing capture support and ends the
                // check.
                ErrorEvent.Invoke("Capture not initialized.\n Be sure WinPCap installed");
                return false;
            }
            vrl.FreeCapture();
            int nicQty = VoipRecLib.GetNICCount();
            if (nicQty <= settings.nicIndex)
            {
                ErrorEvent.Invoke("Capture not initialized.\nIncorrect NIC Index: number of NICS: "
                    + nicQty.ToString() +
                    "\r\nSelected NIC index: " + settings.nicIndex +
                    "(maximum allowed = " + (nicQty - 1).ToString() + ")" +
                    "\n[nicIndex] parameter changed to 0. Correct it in the settings.xml and restart service.");
                if (nicQty > 0)
                {
                    settings.nicIndex = 0;
                    return true;
                }
                else return false;
            }
            return result;        
        }
        /// <summary>
        /// Stops capture only when it is running.
        /// </summary>
        private void Recorder_Unload()
        {
            if (Started)
            {
                rStop();
            }
        }
        /// <summary>
        /// Overwrites the six raw fields on every event, so the latest event's values, nulls
        /// included, replace earlier ones.
        /// </summary>
        private static void SetGlobalChannelParams(string CallerIP, string CallerID, string CalleeIP, string CalleeID, string UniqueID, string AudioFile, VR2Channel chan)
        {
            chan.CallerIP = CallerIP;
            chan.CallerID = CallerID;
            chan.CalleeIP = CalleeIP;
            chan.CalleeID = CalleeID;
            chan.UniqueID = UniqueID;
            chan.AudioFile = AudioFile;
        }
        public void Start()
        {
            // The records file is checked again here, since Start can be called without
            // RunRecorder.
            if (!File.Exists(settings.records_path))
            {
                ErrorEvent.Invoke("Records Path doesn't exist!");
                return;
            }
            // Audio files go in the folder holding the records database, with a trailing backslash
            // added.
            vrl.SetAudioRootFolder(Path.GetDirectoryName(settings.records_path) + @"\");
            // Each ipphones line is "extension;ip" and is passed to the library as (ip,
            // extension); a line without ';' throws here and is not caught.
            if (File.Exists(ipPhponesFileName))
            {
                using (StreamReader sr = new StreamReader(ipPhponesFileName))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        vrl.SetMgcpPhonesReference(line.Split(';')[1], line.Split(';')[0]);//ip,extension
                    }
                }
            }
            // An audioformat other than wav, mp3 or gsm leaves tmp at 0.
            int tmp = 0;
            switch (settings.audioformat)
            {
                case "wav":
                    tmp = (int)Vr2AudioFormats.FileWav;
                    break;
                case "mp3":
                    tmp = (int)Vr2AudioFormats.FileMp3;
                    break;
                case "gsm":
                    tmp = (int)Vr2AudioFormats.FileGsm;
                    break;
            }
            vrl.SetAudioFileFormat(tmp);
            if (settings.rec_log)
            {
                vrl.SetLogFileName(settings.rec_log_path);
                vrl.SetLogLevel(settings.rec_log_level);
            }
            else vrl.SetLogLevel((int)Vr2LogLevels.logNone);

            string protocol = "";
            // With sip and mgcp on, "SIP|MGCP |" is trimmed to "SIP|MGCP " (the trailing space
            // stays); with none on, an empty string is passed.
            protocol = (settings.sip ? "SIP|" : "") + (settings.h323 ? "H323 |" : "") + (settings.mgcp ? "MGCP |" : "");
            protocol = protocol.TrimEnd('|');
            vrl.SetProtocol(protocol);

            vrl.SetNIC((Int16)Convert.ToInt16(settings.nicIndex));
            // Close removes these handlers; calling Start again without Close adds second copies,
            // so each event would run twice.
            VoipRecLib.EvtCallOffered += new cbCallOffered(cbCallOffered);
            VoipRecLib.EvtCallConnected += new cbCallConnected(cbCallConnected);
            VoipRecLib.EvtMGCP_CallModified += new cbMGCPCallModified(cbMGCP_CallModified);
            VoipRecLib.EvtCallInProgress += new cbCallInProgress(cbCallInProgress);
            VoipRecLib.EvtCallUpdated += new cbCallUpdated(cbCallUpdated);
            VoipRecLib.EvtCallIdle += new cbCallIdle(cbCallIdle);
            VoipRecLib.EvtInCallDTMF += new cbCallDTMF(cbCallDTMF);
            VoipRecLib.EvtRecordCompletetd += new cbCallRecordCompleted(cbCallRecordCompleted);
            VoipRecLib.EvtStartRecord += new cbRecording(cbStartRecord);
            VoipRecLib.EvtAudioBufferReceived += new cbRtpPacketReceived(cbAudioBuffer);
            VoipRecLib.EvtGetWavFileName += new cbGetWavFileName(cbGetWavFileName);
            VoipRecLib.EvtGetRawDataFileName += new cbGetRawDatFileName(On_EvtGetRawDataFileName);
            VoipRecLib.EvtArrayItemCleared += new cbArrayItemCleared(VoipRecLib_EvtArrayItemCleared);
            if (!settings.demo)
            {
                license = vrl.license;
            }
            else license = null;
            // The requested count is sip_channels_qty, but MaxChanNum is what the library reports
            // as licensed.
            vrl.SetChannelCount(settings.sip_channels_qty);
            MaxChanNum = vrl.licensedChnQty;

            // Fresh channels replace any earlier array, so channel state from a previous run is
            // dropped.
            Channels = new VR2Channel[MaxChanNum];
            for (int i = 0; i < MaxChanNum; i++)
            {
                Channels[i] = new VR2Channel(settings);
                Channels[i].ChanIndex = i;
            }
            // The library's connection index table is sized to the same channel count.
            VoipRecLib.connectionsArray = new ConnectionsIndexesArray(MaxChanNum);
            
            if (string.IsNullOrEmpty(settings.pausekey))
            {
                vrl.SetPauseDTMFKey('N');//NOT SET CHAR
            }
            else
            {
                vrl.SetPauseDTMFKey(Convert.ToChar(settings.pausekey[0]));
            }

            // Waits 300 ms before reading IsLicensed and logging the license state.
            System.Threading.Thread.Sleep(300);
            licensed = VoipRecLib.IsLicensed;
            if(licensed)
            {
                MNTasMirror.On_EvtLogMess("RecIt Licensed. " + vrl.license.Item1 + "\r\nChannels Quantity: " + MaxChanNum);
            }
            else
            {
                MNTasMirror.On_EvtLogMess("RecIt Not Licensed. \nOnly record first 30 seconds of each call!");
            }
            // Demo mode forces the library to unlicensed after the message above, so the message
            // can still say licensed.
            if (settings.demo) VoipRecLib.IsLicensed = false;
            // A failed init has already been reported through EvtInitializationError.
            if (!vrl.InitCapture(settings.nicIndex))
            {
                // Returning here leaves Started false.
                return;
            }
            vrl.StartCapture();
            MNTasMirror.On_EvtLogMess("Recording started at NIC " + settings.nicIndex);
            MNTasMirror.On_EvtLogMess("Capture Filter: " + VoipRecLib.nicFilter);
            LastCallTimestamp = DateTime.Now;
            Started = true;
        }

        public static string ipPhponesFileName = AppDomain.CurrentDomain.BaseDirectory + "ipphones.bns";
        public static string trunksFileName = AppDomain.CurrentDomain.BaseDirectory + "trunks.bns";        
      
        /// <summary>
        /// MGCP modification: stores the new callee as both CalleeID and DIALED_NUMBER and restamps
        /// ConnectTime without a rescan; the report carries the library's ModifiedTime.
        /// </summary>
        private void cbMGCP_CallModified(int ChanIndex, string protocol, string CallerIP, string CallerID,
                                         string CalleeIP, string CalleeID, DateTime InitTime, DateTime ModifiedTime, string UniqueID,
                                         string AudioFile, int CallDir)
        {
            if (ChanIndex >= 0 && ChanIndex < MaxChanNum)
            {
                VR2Channel vr2ch = Channels[ChanIndex];
                vr2ch.ConnectTime = DateTime.Now;
                vr2ch.CalleeID = CalleeID;
                vr2ch.DIALED_NUMBER = CalleeID;
                EvtNewCallDetails(SipStates.CallUpdated, ChanIndex, protocol, CallerIP, CallerID,
                    CalleeIP, CalleeID, UniqueID, AudioFile, "", vr2ch.DIRECTION, vr2ch.DTMFStr, vr2ch.CallDir, ModifiedTime);
            }
        }
        //#####################################################
        //RE-PLENISH AMOUNT OF CHANNELS ON FLY (for example customer changed license)
        public void RenewLicense()
        {
            // Re-reads the licence and the granted count; only MaxChanNum changes, while Channels
            // and connectionsArray keep the size they got in Start.
            vrl.GetChannelCount();
            license = vrl.license;
            vrl.SetChannelCount(settings.sip_channels_qty);
            MaxChanNum = vrl.licensedChnQty;
            // Uses the licensed flag from the last Start; it is not read again here.
            if (licensed)
            {
                MNTasMirror.On_EvtLogMess("RecIt Licensed. " + vrl.license.Item1 + "\r\nChannels Quantity: " + MaxChanNum);
            }
            else
            {
                MNTasMirror.On_EvtLogMess("RecIt Not Licensed. \nOnly record first 30 seconds of each call!");
            }
        }
        //#####################################################
        //INIT CALL LISTENING
        public void SetChannelForListening(int idx)
        {
            // Forwards the index or list of indexes to the library unchanged.
            vrl.SetChannelForListening(idx);
        }
        public void SetChannelForListening(List<int> idx)
        {
            vrl.SetChannelForListening(idx);
        }
        //#####################################################
        //STOP METHOD
        public void rStop()
        {
            // Frees capture and then initializes device 0 again before marking the recorder
            // stopped.
            vrl.FreeCapture();
            vrl.InitCapture(0);
            MNTasMirror.On_EvtLogMess("Recording stopped.");
            Started = false;
        }
        //#####################################################  
        public void SetUpUdpServer()
        {
        }
        //#####################################################
        ///-----------------------------------------------------------------
        public void Close() //close recorder and releease all streams and resources
        {
            // Once closed, the finalizer must not close again: by then the handlers and static
            // tables belong to the recorder that replaced this one.
            GC.SuppressFinalize(this);
            //Unsubscribe events and clear list collections firstly
            if (vrl != null)
            {
                // Removal works with new delegate objects because delegates compare equal on
                // method and target; handlers on instance methods are removed only for this
                // instance.
                try
                {
                    VoipRecLib.EvtCallOffered -= new cbCallOffered(cbCallOffered);
                    VoipRecLib.EvtCallConnected -= new cbCallConnected(cbCallConnected);
                    VoipRecLib.EvtMGCP_CallModified -= new cbMGCPCallModified(cbMGCP_CallModified);
                    VoipRecLib.EvtCallInProgress -= new cbCallInProgress(cbCallInProgress);
                    VoipRecLib.EvtCallUpdated -= new cbCallUpdated(cbCallUpdated);
                    VoipRecLib.EvtCallIdle -= new cbCallIdle(cbCallIdle);
                    VoipRecLib.EvtInCallDTMF -= new cbCallDTMF(cbCallDTMF);
                    VoipRecLib.EvtGetWavFileName -= new cbGetWavFileName(cbGetWavFileName);
                    VoipRecLib.EvtGetRawDataFileName -= new cbGetRawDatFileName(On_EvtGetRawDataFileName);
                    VoipRecLib.EvtArrayItemCleared -= new cbArrayItemCleared(VoipRecLib_EvtArrayItemCleared);
                    VoipRecLib.EvtRecordCompletetd -= new cbCallRecordCompleted(cbCallRecordCompleted);
                    VoipRecLib.EvtStartRecord -= new cbRecording(cbStartRecord);
                    VoipRecLib.EvtAudioBufferReceived -= new cbRtpPacketReceived(cbAudioBuffer);

                    // Clears the library's static connection tables and the index table after
                    // unhooking, then disposes the library object.
                    VoipRecLib.sipConnections.Clear();
                    VoipRecLib.mgcpConnections.Clear();
                    VoipRecLib.connectionsArray.Clear(); 
                    vrl.Dispose();//release COM methods and overall resource deinit
                }
                catch (Exception e)
                {
                    // A failure anywhere in the block is logged, and the steps after it are
                    // skipped.
                    LogUtils.WriteErrLog(e, "Recorder close Error: ", true, settings.errorLogFile);
                }
            }
            try
            {
                
            }
            catch (Exception e)
            {
                LogUtils.WriteErrLog(e, "Recorder close Error: ", true, settings.errorLogFile);
            }
        }
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting
        /// unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Same as Close, which also suppresses the finalizer.
            Close();
        }
        ///-----------------------------------------------------------------
    }
}
