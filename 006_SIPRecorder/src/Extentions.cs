/*
 * Holds the helpers a VoIP call recorder uses around its live SIP and MGCP connections and its
 * recording channels. CallSynchro takes synchronisation data for one call and searches the static
 * connection dictionaries for an entry whose key and tick time match it. On a match it either
 * flags the connection as cancelled for local calls, or copies extension, direction, caller,
 * dialed number and trunk into the channel at the connection's index and raises the synchronised
 * event. SipDirectionResolver fills the same channel fields straight from SIP headers, comparing
 * the request URI, To and From against the PBX address, an optional NAT address and a configured
 * extension list. The other classes turn a file into base64, compare connection counts with the
 * index array, print a channel to the console, or carry thread and mail data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using PacketDotNet;
using System.Resources;
using NAudio.Wave;
using NAudio.Lame;
using NAudio.Wave.SampleProviders;
using System.Windows.Forms;
using VRL;
using LumiSoft.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LumiSoft.Net.SIP;
using LumiSoft.Net.SIP.Message;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using NAudio.FileFormats.Wav;
using SIP_Recorder;

namespace SIP_Recorder
{
    /// <summary>
    /// Updates channels from synchronisation data. All state it reads and writes is static and
    /// shared: VoipRecLib.sipConnections, VoipRecLib.mgcpConnections and Recorder.Channels.
    /// </summary>
    public class CallSynchro
    {
        /// <summary>
        /// Checks each connection in turn: it prints it, then tries the local-call cancel, then the
        /// incoming match, then the outgoing match. The first match returns, so at most one channel
        /// is updated per call. Protocol is upper-cased before the test, so "sip" and "Sip" also
        /// match. Any exception, including a null Protocol or CallDirection, is caught and only
        /// written to the TCP console, so the caller gets no signal of failure.
        /// </summary>
        public void SynchronizeCallWithBralerio(BradaTro.Call.RecitSynchroData rsd, bool localCallDisabled, string repliedToCommand)
        {
            try
            {
                if (rsd.Protocol.ToUpper() == "SIP")
                {
                    foreach (var sipCon in VoipRecLib.sipConnections)
                    {
                        // Runs before any match test, so the console shows every connection
                        // examined up to and including the one that matches.
                        PrintConnection(sipCon.Value, rsd, repliedToCommand, localCallDisabled);
                        // For SIP, any direction that contains "LOCAL" qualifies, whereas the MGCP
                        // branch needs the exact text "OUT_LOCAL" or "INC_LOCAL". FindAndCancel
                        // applies the same id-and-ConnectTime test used below. If it fails here,
                        // the INC and OUT tests below also fail for this connection, and the loop
                        // moves on.
                        if (localCallDisabled && rsd.CallDirection.Contains("LOCAL"))
                        {
                            if (FindAndCancel(rsd,sipCon.Value, repliedToCommand)) return;
                        }
                        
                        // A prefix test, so "INC_LOCAL" also lands here when local calls are not
                        // disabled. A match needs the dictionary key to equal the unique id and
                        // the ConnectTime ticks to be exactly equal; one tick of difference counts
                        // as no match.
                        if (rsd.CallDirection.StartsWith("INC"))
                        {
                            if (rsd.RecitUniqueID == sipCon.Key && rsd.RecitConnectTimeTisks == sipCon.Value.ConnectTime.Ticks)
                            {
                                // The connection's chnIndex selects the channel. The incoming case
                                // records the answering device as extension and the calling device
                                // as caller ID.
                                Recorder.Channels[sipCon.Value.chnIndex].ParentCall = rsd.ParentCallNr;
                                Recorder.Channels[sipCon.Value.chnIndex].EXT = rsd.AnsweringDevice;
                                // DIRECTION 2 means incoming and 1 means outgoing, matching the
                                // text NoExtsDefined prints for these values.
                                Recorder.Channels[sipCon.Value.chnIndex].DIRECTION = 2;
                                Recorder.Channels[sipCon.Value.chnIndex].CALLER_ID = rsd.CallingDevice;
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCalledDevice))
                                {
                                    // The trunk is the fourth space-separated token parsed as
                                    // Int16; for example "a b c 12" gives 12. A value with fewer
                                    // than four tokens, or a non-numeric token, throws. The outer
                                    // catch then logs it, and the channel keeps the fields already
                                    // written but is not marked synchronised.
                                    Recorder.Channels[sipCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCalledDevice.Split(' ')[3]);
                                }
                                // Runs after the called-device test, so when both associated
                                // devices are present the calling side's trunk is the one kept.
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCallingDevice))
                                {
                                    Recorder.Channels[sipCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCallingDevice.Split(' ')[3]);
                                }
                                // The flag and label are set before the event fires, so handlers
                                // see the channel already marked. The event receives the parent
                                // call number, the channel's audio file and the connection key.
                                Recorder.Channels[sipCon.Value.chnIndex].IsSynchronized = true;
                                Recorder.Channels[sipCon.Value.chnIndex].LABEL = "CCC Data Used";
                                Recorder.On_EventCallSynchronized(Recorder.Channels[sipCon.Value.chnIndex].ParentCall, Recorder.Channels[sipCon.Value.chnIndex].AudioFile, sipCon.Key);
                                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - sent reply");
                                // Returning here stops the search, so later connections with the
                                // same id are never examined.
                                return;
                            }
                        }

                        // The outgoing case records the calling device as extension and the called
                        // device as dialed number; CALLER_ID is left as it was.
                        if (rsd.CallDirection.StartsWith("OUT"))
                        {
                            if (rsd.RecitUniqueID == sipCon.Key && rsd.RecitConnectTimeTisks == sipCon.Value.ConnectTime.Ticks)
                            {
                                Recorder.Channels[sipCon.Value.chnIndex].ParentCall = rsd.ParentCallNr;
                                Recorder.Channels[sipCon.Value.chnIndex].EXT = rsd.CallingDevice;
                                Recorder.Channels[sipCon.Value.chnIndex].DIRECTION = 1;
                                Recorder.Channels[sipCon.Value.chnIndex].DIALED_NUMBER = rsd.CalledDevice;
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCalledDevice))
                                {
                                    Recorder.Channels[sipCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCalledDevice.Split(' ')[3]);
                                }
                                
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCallingDevice))
                                {
                                    Recorder.Channels[sipCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCallingDevice.Split(' ')[3]);
                                }
                                Recorder.Channels[sipCon.Value.chnIndex].IsSynchronized = true;
                                Recorder.Channels[sipCon.Value.chnIndex].LABEL = "CCC Data Used";
                                Recorder.On_EventCallSynchronized(Recorder.Channels[sipCon.Value.chnIndex].ParentCall, Recorder.Channels[sipCon.Value.chnIndex].AudioFile, sipCon.Key);
                                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - sent reply");
                                return;
                            }
                        }
                    }
                    // Printed once, and only when the whole SIP loop finds no match. The method
                    // then goes on to the MGCP test, which a "SIP" protocol cannot pass.
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - not found.");
                }

                // The MGCP search follows the same order as the SIP one, with a different time
                // rule and with device names appended to numbers.
                if (rsd.Protocol.ToUpper() == "MGCP")
                {
                    foreach (var mgcpCon in VoipRecLib.mgcpConnections)
                    {
                        PrintConnection(mgcpCon.Value, rsd, repliedToCommand, localCallDisabled);
                        // Unlike the SIP branch, only these two exact direction strings allow
                        // cancelling here.
                        if (localCallDisabled && (rsd.CallDirection == "OUT_LOCAL" || rsd.CallDirection == "INC_LOCAL" ))
                        {
                            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nMGCP check if local calls record disabled.");
                            if (FindAndCancel(rsd, mgcpCon.Value, repliedToCommand)) return;
                        }

                        if (rsd.CallDirection.StartsWith("INC"))
                        {
                            // The || binds tighter than ?:. Replies to "MGCP_CallModified" or
                            // "CallUpdated" are therefore compared with ModifiedTime, and every
                            // other reply is compared with ConnectTime.
                            if (rsd.RecitUniqueID == mgcpCon.Key && 
                                (repliedToCommand == "MGCP_CallModified" || repliedToCommand == "CallUpdated" ? 
                                rsd.RecitConnectTimeTisks == mgcpCon.Value.ModifiedTime.Ticks : rsd.RecitConnectTimeTisks == mgcpCon.Value.ConnectTime.Ticks))
                            {
                                Recorder.Channels[mgcpCon.Value.chnIndex].ParentCall = rsd.ParentCallNr;
                                // Number and name are joined with no separator; for example "101"
                                // and "Desk" give "101Desk".
                                Recorder.Channels[mgcpCon.Value.chnIndex].EXT = rsd.AnsweringDevice + rsd.AnsweringDeviceName;
                                Recorder.Channels[mgcpCon.Value.chnIndex].DIRECTION = 2;
                                Recorder.Channels[mgcpCon.Value.chnIndex].CALLER_ID = rsd.CallingDevice + rsd.CallingDeviceName;
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCalledDevice))
                                {
                                    Recorder.Channels[mgcpCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCalledDevice.Split(' ')[3]);
                                }
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCallingDevice))
                                {
                                    Recorder.Channels[mgcpCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCallingDevice.Split(' ')[3]);
                                }
                                Recorder.Channels[mgcpCon.Value.chnIndex].IsSynchronized = true;
                                Recorder.Channels[mgcpCon.Value.chnIndex].LABEL = "CCC Data Used";
                                Recorder.On_EventCallSynchronized(Recorder.Channels[mgcpCon.Value.chnIndex].ParentCall, Recorder.Channels[mgcpCon.Value.chnIndex].AudioFile, mgcpCon.Key);
                                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - sent reply");
                                return;
                            }
                            if (rsd.RecitUniqueID == mgcpCon.Key && repliedToCommand == SipStates.OnCallConnected.ToString() && mgcpCon.Value.IsPickedUp &&
                                rsd.RecitConnectTimeTisks == mgcpCon.Value.ConnectTime.Ticks)
                            {
                                Recorder.Channels[mgcpCon.Value.chnIndex].ParentCall = rsd.ParentCallNr;
                                Recorder.Channels[mgcpCon.Value.chnIndex].EXT = rsd.AnsweringDevice + rsd.AnsweringDeviceName;
                                Recorder.Channels[mgcpCon.Value.chnIndex].DIRECTION = 2;
                                Recorder.Channels[mgcpCon.Value.chnIndex].CALLER_ID = rsd.CallingDevice + rsd.CallingDeviceName;
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCalledDevice))
                                {
                                    Recorder.Channels[mgcpCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCalledDevice.Split(' ')[3]);
                                }
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCallingDevice))
                                {
                                    Recorder.Channels[mgcpCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCallingDevice.Split(' ')[3]);
                                }
                                Recorder.Channels[mgcpCon.Value.chnIndex].IsSynchronized = true;
                                Recorder.Channels[mgcpCon.Value.chnIndex].LABEL = "CCC Data Used";
                                Recorder.On_EventCallSynchronized(Recorder.Channels[mgcpCon.Value.chnIndex].ParentCall, Recorder.Channels[mgcpCon.Value.chnIndex].AudioFile, mgcpCon.Key);
                                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - sent reply");
                                return;
                            }
                        }

                        // The outgoing MGCP match uses the same command-dependent time rule as the
                        // incoming one.
                        if (rsd.CallDirection.StartsWith("OUT"))
                        {
                            if (rsd.RecitUniqueID == mgcpCon.Key && 
                                (repliedToCommand == "MGCP_CallModified" || repliedToCommand == "CallUpdated" ?
                                rsd.RecitConnectTimeTisks == mgcpCon.Value.ModifiedTime.Ticks : rsd.RecitConnectTimeTisks == mgcpCon.Value.ConnectTime.Ticks))
                            {
                                Recorder.Channels[mgcpCon.Value.chnIndex].ParentCall = rsd.ParentCallNr;
                                // As in the incoming case, number and name are concatenated
                                // directly, here for both extension and dialed number.
                                Recorder.Channels[mgcpCon.Value.chnIndex].EXT = rsd.CallingDevice + rsd.CallingDeviceName;
                                Recorder.Channels[mgcpCon.Value.chnIndex].DIRECTION = 1;
                                Recorder.Channels[mgcpCon.Value.chnIndex].DIALED_NUMBER = rsd.CalledDevice + rsd.CalledDeviceName;
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCalledDevice))
                                {
                                    Recorder.Channels[mgcpCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCalledDevice.Split(' ')[3]);
                                }
                                if (!string.IsNullOrEmpty(rsd.AssosiatedCallingDevice))
                                {
                                    Recorder.Channels[mgcpCon.Value.chnIndex].TRUNK = Convert.ToInt16(rsd.AssosiatedCallingDevice.Split(' ')[3]);
                                }
                                Recorder.Channels[mgcpCon.Value.chnIndex].IsSynchronized = true;
                                Recorder.Channels[mgcpCon.Value.chnIndex].LABEL = "CCC Data Used";
                                Recorder.On_EventCallSynchronized(Recorder.Channels[mgcpCon.Value.chnIndex].ParentCall, Recorder.Channels[mgcpCon.Value.chnIndex].AudioFile, mgcpCon.Key);
                                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("Synchronizing calls - sent reply");
                                return;
                            }
                        }
                    
                        // Unlike the SIP branch, this line sits inside the loop, so one "not
                        // found" line is printed for each MGCP connection that does not match.
                        BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - not found.");
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message and stack trace are printed; nothing is rethrown, and channel
                // fields written before the failure remain.
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls - failed.\r\n" + e.Message + "\r\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns true and flags the connection as cancelled only when id and time match. The
        /// object must be of the type named by the protocol, otherwise the cast gives null and the
        /// property access throws. Replies to the modify and update commands are compared against the
        /// modified time, as in the synchronisation.
        /// </summary>
        private bool FindAndCancel(BradaTro.Call.RecitSynchroData rsd, object con, string repliedToCommand)
        {
            // Stays false when the protocol is neither SIP nor MGCP, or when the id or time
            // differs.
            bool sentSucceed = false;
            if (rsd.Protocol.ToUpper() == "SIP")
            {
                var sipCon = con as SipConnection;
                if (rsd.RecitUniqueID == sipCon.connectionID && rsd.RecitConnectTimeTisks == sipCon.ConnectTime.Ticks)
                {
                    // Only the connection object is flagged; no channel field is touched, and the
                    // caller returns without updating the channel.
                    sipCon.CanceledByCallSynchro = true;
                    sentSucceed = true;
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("Synchronizing calls SIP - local calls record DISABLED.");
                }
            }
            if (rsd.Protocol.ToUpper() == "MGCP")
            {
                var mgcpCon = con as MgcpConnection;
                // Uses the same precedence as the synchronisation test: modify and update replies
                // compare ModifiedTime, and all other replies compare ConnectTime.
                if (rsd.RecitUniqueID == mgcpCon.connectionID && 
                    (repliedToCommand == "MGCP_CallModified" || repliedToCommand == "CallUpdated" ?
                    rsd.RecitConnectTimeTisks == mgcpCon.ModifiedTime.Ticks : 
                    rsd.RecitConnectTimeTisks == mgcpCon.ConnectTime.Ticks))
                {
                    mgcpCon.CanceledByCallSynchro = true;
                    sentSucceed = true;
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSynchronizing calls MGCP - local calls record DISABLED.");
                }
            }
            return sentSucceed;
        }

        /// <summary>
        /// Writes a diagnostic dump of one connection next to the synchronisation data; it has no
        /// effect on matching.
        /// </summary>
        private void PrintConnection(object con, BradaTro.Call.RecitSynchroData rsd, string repliedToCommand ,bool localCallsDisabled)
        {
            if (rsd.Protocol.ToUpper() == "SIP")
            {
                // This branch has no try block. A missing colon in CalleeID or CallerID makes
                // index [1] throw, and the exception ends the whole SynchronizeCallWithBralerio
                // call through its catch.
                var sipCon = con as SipConnection;
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nCheck SIP connection:\r\n" + sipCon.CalleeID + "\r\n" +
                     sipCon.CalleeID.Split(':')[1].Split('@')[0] + "\r\n" + sipCon.CallerID + "\r\n" +
                     sipCon.CallerID.Split(':')[1].Split('@')[0] + "\r\n" + sipCon.ConnectTime.ToString()
                     + "\r\nSynchro Data:\r\n" + rsd.CallingDevice + "\r\n" + rsd.CalledDevice + "\r\n"
                     + rsd.NetworkCallingDevice + "\r\n" + rsd.NetworkCalledDevice + "\r\n"
                     + rsd.ConnectTime.ToString() + rsd.CallDirection + "\r\n" + rsd.RecitUniqueID +
                     "\r\n" + rsd.RecitConnectTimeTisks.ToString() + "\r\n");
            }
            // Any failure while building the MGCP dump, such as a cast that gives null, is
            // swallowed by the empty catch, so the search continues.
            if (rsd.Protocol.ToUpper() == "MGCP")
            {
                try
                {
                    var mgcpCon = con as MgcpConnection;
                    // For MGCP the ids are cut at the first colon; for example "101:abc" prints
                    // "101". Both ConnectTime and ModifiedTime ticks are shown, because either one
                    // may be the time being matched.
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nSyncroData Received. Check MGCP connection:\r\n" + mgcpCon.CalleeID + "\r\n" +
         mgcpCon.CalleeID.Split(':')[0] + "\r\n" + mgcpCon.CallerID + "\r\n" +
         mgcpCon.CallerID.Split(':')[0] + "\r\n" + mgcpCon.ConnectTime.ToString() + "\r\n" + mgcpCon.connectionID + "\r\n" +
         "CT: " + mgcpCon.ConnectTime.Ticks.ToString() + "\r\nMT: " + mgcpCon.ModifiedTime.Ticks.ToString()
         + "\r\nSynchro Data:\r\nLocal Calls " + (localCallsDisabled ? "Disabled" : "Enabled") + "\r\n" + rsd.CallingDevice + "\r\n" + rsd.CalledDevice + "\r\n"
         + rsd.NetworkCallingDevice + "\r\n" + rsd.NetworkCalledDevice + "\r\n"
         + rsd.ConnectTime.ToString() + "\r\n" + rsd.CallDirection + "\r\n" + rsd.RecitUniqueID +
         "\r\n" + rsd.RecitConnectTimeTisks.ToString() + "\r\n" + repliedToCommand);
                }catch { }
            }
        }
    }

    /// <summary>
    /// Returns the whole content of a file as one base64 string, or an empty string when the file
    /// does not exist.
    /// </summary>
    class ConvertAudioToS64
    {
        public static string ConvertWavToS64(string fileName)
        {
            string WavInBase64 = string.Empty;
            if (File.Exists(fileName))
            {
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("Start convert Audio to S64. Recorded File Name: " + fileName);

                using (MemoryStream Buffer = new MemoryStream())
                {
                    using (FileStream FS = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        byte[] bytes = null;
                        // The buffer is sized to the file length, so the whole file is held in
                        // memory at once. Convert.ToInt32 throws OverflowException for a length
                        // above Int32.MaxValue.
                        bytes = new byte[FS.Length];

                        FS.Read(bytes, 0, Convert.ToInt32(FS.Length));

                        // Base64 output is four characters for every three bytes, rounded up; for
                        // example a 3000-byte file becomes a 4000-character string.
                        WavInBase64 = Convert.ToBase64String(bytes);
                    }
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("Audio to S64 converted. Recorded File Name: " + fileName);
                }
            }
            return WavInBase64;
        }
    }

    /// <summary>
    /// Takes a snapshot of the connection bookkeeping when constructed. The numbers do not update
    /// afterwards.
    /// </summary>
    class CheckArrays
    {
        public int sipConnectionsCount = 0;
        public int mgcpConnectionsCount = 0;
        public int connectionsArrayCount = 0;
        /// <summary>
        /// Counts only channels whose ChanStatus is -1, not every channel.
        /// </summary>
        public int vr2channelsCount = 0;
        /// <summary>
        /// Connections in the two dictionaries minus occupied index slots. The value is negative
        /// when more slots are filled than connections exist.
        /// </summary>
        public int freeIndexesCount = 0;
        /// <summary>
        /// The four detail strings stay empty unless the counts disagree.
        /// </summary>
        public string indexes = string.Empty;
        public string channels = string.Empty;
        public string sipConns = string.Empty;
        public string mgcpConns = string.Empty;
        public CheckArrays()
        {
            sipConnectionsCount = VoipRecLib.sipConnections.Count;
            mgcpConnectionsCount = VoipRecLib.mgcpConnections.Count;
            for (int ch = 0; ch < Recorder.Channels.Length; ch++)
            {
                if(Recorder.Channels[ch].ChanStatus == -1)
                {
                    vr2channelsCount++;
                }
            }
            // A slot counts as occupied when it holds a non-empty string; null and "" both count
            // as free.
            for (int co = 0; co < VoipRecLib.connectionsArray.connections.Length; co++)
            {
                if (!String.IsNullOrEmpty(VoipRecLib.connectionsArray.connections[co]))
                {
                    connectionsArrayCount++;
                }
            }
            
            // For example, 5 SIP plus 2 MGCP connections with 6 occupied slots gives
            // freeIndexesCount 1 and fills the detail strings. With 7 occupied slots the result is
            // 0 and no detail is built.
            if (sipConnectionsCount + mgcpConnectionsCount == connectionsArrayCount)
            {
                freeIndexesCount = 0;
            }
            else
            {
                freeIndexesCount =  (sipConnectionsCount + mgcpConnectionsCount) - connectionsArrayCount;
                indexes = GetIndexesArray();
                channels = GetChannelStates();
                sipConns = GetSipConnections();
                mgcpConns = GetMgcpConnections();
            }
        }

        /// <summary>
        /// Lists every slot, empty ones included, so the position of a missing id can be read off
        /// by its number.
        /// </summary>
        public string GetIndexesArray()
        {
            string str = "Indexes Array\r\n";
            for (int co = 0; co < VoipRecLib.connectionsArray.connections.Length; co++)
            {
                str += "Nr: " + co.ToString() + "  connection id: " + VoipRecLib.connectionsArray.connections[co] + "\r\n";
            }
            return str;
        }

        private string GetChannelStates()
        {
            string str = "Channels\r\n";
            // One line per channel, pairing its status with the unique id it holds.
            foreach (VR2Channel ch in Recorder.Channels)
            {
                str += "\r\nChannel State: " + ch.ChanStatus.ToString() + "    Connection: " + ch.UniqueID;
            }
            return str;
        }

        private string GetSipConnections()
        {
            string str = "SIP Connections\r\n";
            // One line per SIP entry: channel index, dictionary key and Finalized flag.
            foreach (var item in VoipRecLib.sipConnections)
            {
                str += "\r\nSIP Channel Idx: " + item.Value.chnIndex.ToString() + 
                    "  Connection: " + item.Key + "    Finalized: " + item.Value.Finalized.ToString();
            }
            return str;
        }

        private string GetMgcpConnections()
        {
            string str = "MGCP Connections\r\n";
            // One line per MGCP entry; it shows Acknowledged where the SIP list shows Finalized.
            foreach (var item in VoipRecLib.mgcpConnections)
            {
                str += "\r\nMGCP Channel Idx: " + item.Value.chnIndex.ToString() +
                    "  Connection: " + item.Key + "    Acknowledged: " + item.Value.Acknowledged.ToString();
            }
            return str;
        }
    }

    /// <summary>
    /// The constructor itself writes the dump; the object holds no state afterwards.
    /// </summary>
    class PrintChannel
    {
        public PrintChannel(VR2Channel channel)
        {
            // Labels are padded to 50 characters so the values line up in one column. DIRECTION is
            // cast to Directions, and a value the enum does not define prints as its number.
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nChannel " + channel.ChanIndex.ToString() + "\r\n"
            + "Channel Status".PadRight(50, ' ') + channel.ChanStatus.ToString() + "\r\n"
            + "Initialization Time".PadRight(50, ' ') + channel.InitTime.ToString() + "\r\n"
            + "Connection Time".PadRight(50, ' ') + channel.ConnectTime.ToString() + "\r\n"
            + "End Time".PadRight(50, ' ') + channel.EndTime.ToString() + "\r\n"
            + "Unique ID".PadRight(50, ' ') + channel.UniqueID + "\r\n"
            + "Caller ID".PadRight(50, ' ') + channel.CallerID + "\r\n"
            + "Caller IP".PadRight(50, ' ') + channel.CallerIP + "\r\n"
            + "Callee ID".PadRight(50, ' ') + channel.CalleeID + "\r\n"
            + "Callee IP".PadRight(50, ' ') + channel.CalleeIP + "\r\n"
            + "Audio File".PadRight(50, ' ') + channel.AudioFile + "\r\n"
            + "CALL DIRECTION".PadRight(50, ' ') + ((Directions)channel.DIRECTION).ToString()  + "\r\n");
        }
    }

    public class SystemData
    {
        /// <summary>
        /// A static property, so one list is shared across the process; it is null until something
        /// assigns it.
        /// </summary>
        public static List<ThreadShortDescription> threadIDs { get; set; }
    }
    
    public class ThreadShortDescription
    {
        public int ThreadID { get; set; }
        public string ThreadName{ get; set; }
    }

    /// <summary>
    /// All work happens in the constructor, which sets EXT, CALLER_ID, DIALED_NUMBER, DIRECTION,
    /// TRUNK and PORT_ID on the given channel. The object is not used after that.
    /// </summary>
    class SipDirectionResolver
    {
        /// <summary>
        /// Taken from the static Recorder.settings, while the extension list and the NAT switch
        /// come from the settings argument.
        /// </summary>
        private string requestedUriHost;
        private List<string> sipExts = new List<string>();
        /// <summary>
        /// Keeps the literal "undefined" when NAT is off, so the NAT comparison then matches only a
        /// host with that exact text.
        /// </summary>
        string requestedUriHostViaNAT = "undefined";
        public SipDirectionResolver(RecSettings settings, VR2Channel channel, int i)
        {
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nDirection Resolver Started.");

            requestedUriHost = Recorder.settings.PBX_IP;
            if (settings.useNAT) { requestedUriHostViaNAT = Recorder.settings.natSubstituitionIP; }

            PopulateSipExtsAsList(settings);

            // An empty or missing extension list selects the simple host-only rule; otherwise the
            // list-based rules are used.
            if (sipExts.Count == 0) { NoExtsDefined(channel, i, settings); } else
            {
                ExtSubstitution(channel, i);
            }
        }
        private void PopulateSipExtsAsList(RecSettings settings)
        {
            sipExts.Clear();
            if (!string.IsNullOrEmpty(settings.sipExts))
            {
                // Splitting on "\n" and then trimming handles both "\n" and "\r\n" lists; for
                // example "101\r\n102" gives "101" and "102". A line made only of spaces becomes
                // an empty entry after trimming.
                sipExts = settings.sipExts.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                sipExts = sipExts.Select(a => a.Trim()).ToList();
                string x = string.Empty;
                foreach (var item in sipExts) { x += item + "\r\n"; }
                BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nRegistered SIP Extentions:\r\n" + x);
            }
        }
        /// <summary>
        /// The numbers written to step record the last point reached, so the error log can show
        /// where an exception occurred. Checks run in a fixed order and the first hit returns:
        /// request URI user, To user, From user, then a default.
        /// </summary>
        private void ExtSubstitution(VR2Channel channel, int i)
        {
            int step = 0;
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("Extentions substitution started.");
            try
            {
                // The port id is 1000 plus the channel index; for example index 7 gives 1007.
                channel.PORT_ID = 1000 + i; step = 1;
                // The conversation start is stored as the milliseconds from the channel's
                // initialisation to its connect.
                if (channel.ModTag) { step = 2; channel.ConversationStart = (int)(channel.ConnectTime - channel.InitTime).TotalMilliseconds; }

                step = 3;
                // An exact string comparison of the request URI host with the PBX address or the
                // NAT address.
                if (channel.sipConnection.RequestedUri.Host == requestedUriHost || channel.sipConnection.RequestedUri.Host == requestedUriHostViaNAT)
                {
                    step = 4;
                    string y = channel.sipConnection.RequestedUri.Host == requestedUriHost ? "PBX Address" : (channel.sipConnection.RequestedUri.Host == requestedUriHostViaNAT ? "Public IP Address(NAT used)" : "NOTHING");
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nRequestUri Host matches to: " + y);
                    step = 5;
                    // A listed request URI user marks the call as incoming to that extension, with
                    // the From user as caller ID.
                    if (sipExts.Contains(channel.sipConnection.RequestedUri.User))
                    {
                        step = 6; channel.EXT = channel.sipConnection.RequestedUri.User;
                        step = 7; channel.CALLER_ID = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User;
                        step = 8; channel.DIRECTION = 2;
                        // The trunk is looked up before the display name is added, so GetTrunk
                        // receives the bare user, such as "101" rather than "101<Desk>".
                        step = 9; channel.TRUNK = Recorder.GetTrunk(channel.EXT);
                        step = 10; if (!string.IsNullOrEmpty(channel.sipConnection.To.Address.DisplayName))
                        {
                            // The display name comes from the To header even when the extension
                            // came from the request URI.
                            step = 11; channel.EXT = channel.EXT + "<" + channel.sipConnection.To.Address.DisplayName + ">";
                        }
                        step = 12; BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n RequestUri User " + channel.sipConnection.RequestedUri.User + " found in the list.");
                        return;
                    }
                    step = 100;
                    // Reached only when the request URI user is not listed; the To header user is
                    // tried next.
                    if (sipExts.Contains(((SIP_Uri)channel.sipConnection.To.Address.Uri).User))
                    {
                        step = 101; channel.EXT = ((SIP_Uri)channel.sipConnection.To.Address.Uri).User;
                        step = 102; channel.CALLER_ID = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User;
                        step = 103; channel.DIRECTION = 2;
                        step = 104; channel.TRUNK = Recorder.GetTrunk(channel.EXT);
                        step = 105; if (!string.IsNullOrEmpty(channel.sipConnection.To.Address.DisplayName))
                        {
                            step = 106; channel.EXT = channel.EXT + "<" + channel.sipConnection.To.Address.DisplayName + ">";
                        }
                        step = 107; BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("RequestUri User" + channel.sipConnection.RequestedUri.User + " NOT found in the list.");
                        step = 108; BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n[To] header User " + ((SIP_Uri)channel.sipConnection.To.Address.Uri).User + " found in the list."); return;
                    }
                    step = 200;
                    // A listed From user means an extension placed the call, so the call is
                    // outgoing and the request URI user is the dialed number. No trunk or caller
                    // ID is set here.
                    if (sipExts.Contains(((SIP_Uri)channel.sipConnection.From.Address.Uri).User))
                    {
                        step = 201; 
                        channel.DIALED_NUMBER = channel.sipConnection.RequestedUri.User;
                        step = 202; channel.EXT = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User;
                        step = 203; channel.DIRECTION = 1;
                        step = 204; if (!string.IsNullOrEmpty(channel.sipConnection.From.Address.DisplayName))
                        {
                            step = 205; channel.EXT = channel.EXT + "<" + channel.sipConnection.From.Address.DisplayName + ">";
                        }
                        step = 206; BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n[From] User " + ((SIP_Uri)channel.sipConnection.From.Address.Uri).User + " found in the list."); return;
                    }
                    // When no header user is listed but the host matched, the call is treated as
                    // incoming to the request URI user, and no display name is appended.
                    step = 207; channel.EXT = channel.sipConnection.RequestedUri.User;
                    step = 208; channel.CALLER_ID = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User.ToString();
                    step = 209; channel.DIRECTION = 2;
                    step = 210; channel.TRUNK = Recorder.GetTrunk(channel.EXT);
                    step = 211; BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n[From] User " + ((SIP_Uri)channel.sipConnection.From.Address.Uri).User + " NOT found in the list.");
                }
                else if (((SIP_Uri)channel.sipConnection.To.Address.Uri).Host == requestedUriHost)
                {
                    // Reached when the request host is not the PBX or NAT address but the To host
                    // equals the PBX address; the NAT address is not tried here. If the request
                    // URI user is not listed, the channel is left as it was and step stays 3.
                    if (sipExts.Contains(channel.sipConnection.RequestedUri.User))
                    {
                        step = 600; channel.EXT = channel.sipConnection.RequestedUri.User;
                        step = 700; channel.CALLER_ID = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User;
                        step = 800; channel.DIRECTION = 2;
                        step = 900; channel.TRUNK = Recorder.GetTrunk(channel.EXT);
                        step = 1000; if (!string.IsNullOrEmpty(channel.sipConnection.To.Address.DisplayName))
                        {
                            step = 1100; channel.EXT = channel.EXT + "<" + channel.sipConnection.To.Address.DisplayName + ">";
                        }
                        step = 1200; BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\n RequestUri User " + channel.sipConnection.RequestedUri.User + " found in the list."); return;
                    }
                }
                else
                {
                    // When neither host matches, the call is treated as outgoing from the From
                    // user to the request URI user.
                    step = 5000;
                    channel.DIALED_NUMBER = channel.sipConnection.RequestedUri.User;
                    step = 5001;
                    channel.EXT = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User.ToString();
                    step = 5002;
                    channel.DIRECTION = 1;
                    step = 5003;
                    if (!string.IsNullOrEmpty(channel.sipConnection.From.Address.DisplayName))
                    {
                        step = 5004;
                        channel.EXT = channel.EXT + "<" + channel.sipConnection.From.Address.DisplayName + ">";
                    }
                    step = 5005;
                    BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nRequestUri Host doesn't match PBX IP Address neither Public IP Address(NAT): " + channel.sipConnection.RequestedUri.Host + "\r\nParsed RequestUri User: " + channel.sipConnection.RequestedUri.User);
                }
            }
            catch (Exception e)
            {
                string str_sip_con_from = string.Empty;
                if (channel == null)
                {
                    BradaTro.Log.LogUtils.WriteErrLog(e, "[SipDirectionResolver] at step: " + step.ToString() + "\nChannel Index: " + i.ToString() + " \nChannel is null!\n" + e.StackTrace, true, "errorsrecorder.txt");
                }
                // Walks the From chain to report its first null link; for example, a From header
                // whose Address is null is reported as "[From.Address] parameter is null.".
                if (channel.sipConnection != null)
                {
                    if (channel.sipConnection.From != null)
                    {
                        if (channel.sipConnection.From.Address != null)
                        {
                            if (channel.sipConnection.From.Address.Uri != null)
                            {
                                str_sip_con_from = "From.Address.Uri:" + channel.sipConnection.From.Address.Uri.Value;
                            }
                            else { str_sip_con_from = "[From.Address.Uri] parameter is null."; }
                        }
                        else { str_sip_con_from = "[From.Address] parameter is null."; }
                    }
                    else { str_sip_con_from = "[From] header is null."; }
                }
                else { str_sip_con_from = "SipConnection is null."; }
                // Logs the step, the channel index and the From description to
                // "errorsrecorder.txt"; the exception is not rethrown, so the constructor
                // completes.
                BradaTro.Log.LogUtils.WriteErrLog(e, "[SipDirectionResolver] at step: " + step.ToString() + "\nChannel Index: " + i.ToString() + " \nSip Connection " + str_sip_con_from + "\n" + e.StackTrace, true, "errorsrecorder.txt");
            }
        }
        /// <summary>
        /// There is no try block here, so an exception from the header access reaches the
        /// constructor's caller. In that case PORT_ID and ConversationStart are not set, because
        /// they come after the direction logic.
        /// </summary>
        private void NoExtsDefined(VR2Channel channel, int i, RecSettings settings)
        {
            //If requestedUri contains current PBX IP then inbound else outbound
            if (!settings.useNAT) { requestedUriHost = Recorder.settings.PBX_IP; }
            else { requestedUriHost = Recorder.settings.PBX_IP; requestedUriHostViaNAT = Recorder.settings.natSubstituitionIP; }
            // Exact equality with either address decides the direction; the extension list plays
            // no part on this path.
            if (channel.sipConnection.RequestedUri.Host == requestedUriHost || channel.sipConnection.RequestedUri.Host == requestedUriHostViaNAT)
            {
                channel.EXT = channel.sipConnection.RequestedUri.User;
                // From here on the incoming case sets no display name. The trunk is looked up from
                // the plain request URI user.
                channel.CALLER_ID = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User.ToString();
                channel.TRUNK = Recorder.GetTrunk(channel.EXT);
                channel.DIRECTION = 2;
            }
            else
            {
                // An outgoing call has no trunk lookup and no caller ID.
                channel.DIALED_NUMBER = channel.sipConnection.RequestedUri.User;
                channel.EXT = ((SIP_Uri)channel.sipConnection.From.Address.Uri).User.ToString();
                channel.DIRECTION = 1;
            }
            // Set after the direction fields, whereas ExtSubstitution sets these first.
            channel.PORT_ID = 1000 + i;
            if (channel.ModTag) { channel.ConversationStart = (int)(channel.ConnectTime - channel.InitTime).TotalMilliseconds; }
            // Prints the resolved direction and both host values used for the comparison; any
            // value other than 1 or 2 shows as "Undefined".
            BradaTro.TCP.TcpConsole.TcpConsole.WriteLine("\r\nDirection Resolver: No SIP Extentions.\r\nDirection: " +
             (channel.DIRECTION == 1 ? "Outgoing" : (channel.DIRECTION == 2 ? "Incoming" : "Undefined")) +
            "\r\nRequestedUri: " + requestedUriHost + " Requested Via NAT Uri: " + requestedUriHostViaNAT);
        }
    }
    /// <summary>
    /// Carries one mail request as settable properties: an attachment path, one array entry per
    /// destination address, a sender display name, subject, body, an SMTP flag and a Guid value.
    /// </summary>
    public class MailArguments
    {
        public string attachmentPath { get; set; }
        public string[] emailDestinations { get; set; }
        public string fromDisplayName { get; set; }
        public string subj { get; set; }
        public string body { get; set; }
        public bool smtp_local { get; set; }
        public Guid id { get; set; }

    }
}
