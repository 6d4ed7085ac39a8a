using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BradaTro.Log;
using BradaTro.TCP.TcpConsole;
using NAudio.Codecs;
using NAudio.Wave;
using PacketDotNet;
using PacketDotNet.Utils;
using SharpPcap;
using VRL.MGCP;
using LumiSoft.Net.SIP.Message;

namespace VRL
{
    /// <summary>
    /// Values are numbered explicitly, so adding or reordering members does not change the number
    /// of an existing state.
    /// </summary>
    public enum ConnectionState
    {
        idle = 0,
        initiated = 1,
        unavalable = 2,
        originated = 3,
        ringing = 4,
        ringingOnExt = 5,
        ringingOnCO = 6,
        pickup = 7,
        connectStarted = 8,
        connected = 9,
        connectedModified = 10,
        modified = 11,
        deleted = 12, 
        answeredByCOkey = 13,
        dialingOnCO = 14
    }

    /// <summary>
    /// NONE = 0 is the value an unassigned field of this type starts with.
    /// </summary>
    public enum FilterLists
    {
        NONE = 0,
        EXT_BL = 1,
        OUT_BL = 2,
        EXT_WL = 3,
        OUT_WL = 4,
        WL = 5,
        BL = 6
    }

    public delegate void InittializationErrorHandler(string errorMessage);

    public delegate void RequestExpired(int ChanIndex);

    /// <summary>
    /// Reports two counts: sip first, mgcp second.
    /// </summary>
    public delegate void UsedConnectionsQty(int sip, int mgcp);

    public delegate void LcdpParamRecived(string errorMessage, string deviceId);

    /// <summary>
    /// unknown = 0 is the value an unassigned field of this type starts with.
    /// </summary>
    public enum PhoneState
    {
        unknown = 0,
        offHook = 1,
        onHook = 2,
        offHookAndSpeacker = 3,
        speakerOnly = 4,
        spBtnPressed = 5,
        spBtnPressedOffHook = 6,
        spBtnPressedOnHook = 7,
        ringOnExt = 8,
        ringOnCo =9,
        ringOff =10,
        digit = 11,
        button = 12,
        pickedup = 13,
        offHookByCOkey = 14,
        journalItemSelected = 15
    };

    /// <summary>
    /// Arguments are positional, so handlers must match this order and these types exactly.
    /// </summary>
    public delegate void cbCallConnected(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir);

    public delegate void cbCallLog();

    public delegate void cbArrayItemCleared();

    /// <summary>
    /// Buff arrives as a UIntPtr, so the handler receives an address rather than a managed array.
    /// </summary>
    public delegate void cbAudioBuffer(int ChanIndex, string protocol, string UniqueID, int Direction, UIntPtr Buff, int BuffSize);

    /// <summary>
    /// Carries the same leading fields as cbCallConnected, plus end time, file number, reason and a
    /// DTMF string.
    /// </summary>
    public delegate void cbCallIdle(int ChanIndex, string protocol, string CallerIP, string CallerID, string CalleeIP, string CalleeID, DateTime InitTime, DateTime ConnectTime, DateTime EndTime, string UniqueID, string AudioFile, int AudioFileNum, int Reason, int CallDir, string DTMFStr);

    public delegate void cbCallDTMF(int ChanIndex, string protocol, string KeyPressed, string DTMFStr);

    /// <summary>
    /// The packet pump. VoipRecLib hands it every captured packet: repeats are dropped, MGCP
    /// commands and responses go to the MGCP parser and state machine, SIP (port 5060) makes SIP
    /// calls, and the RTP of a connected call is decoded into its WAV file. It raises the call
    /// events whose moments it sees.
    /// </summary>
    public class PacketProcessing
    {
        /// <summary>Parameter names for the MGCP parser (MGCP_Parameter reads it for every line).</summary>
        public static MGCP_ParametersNames dic = new MGCP_ParametersNames();

        /// <summary>Capture timestamp of the packet being processed; the call times come from it.</summary>
        internal static DateTime captureTime = DateTime.Now;

        private const int sampleRate = 8000;
        private const int unlicensedSeconds = 30;
        /// <summary>A call with no packet for this long is ended with RequestExpired.</summary>
        private const int expirySeconds = 600;

        private readonly VoipRecLib vrl;
        private readonly object sync = new object();
        private int windowPos;
        private DateTime lastExpiryCheck = DateTime.MinValue;
        /// <summary>The WAV being written for each connected call, by connection id.</summary>
        private readonly Dictionary<string, CallRecording> recordings = new Dictionary<string, CallRecording>();
        /// <summary>Last packet seen for each tracked call, by connection id.</summary>
        private readonly Dictionary<string, DateTime> lastSeen = new Dictionary<string, DateTime>();
        /// <summary>The RecordCompleted events handed to the worker, in order.</summary>
        private System.Threading.Tasks.Task completions = System.Threading.Tasks.Task.FromResult(0);

        public PacketProcessing(VoipRecLib vrl)
        {
            this.vrl = vrl;
        }

        public void OnPacketArrival(object sender, PacketCapture e)
        {
            try
            {
                RawCapture raw = e.GetPacket();
                UdpPacket udp = Packet.ParsePacket(raw.LinkLayerType, raw.Data).Extract<UdpPacket>();
                IPPacket ip = udp?.ParentPacket as IPPacket;
                if (ip == null || udp.PayloadData == null || udp.PayloadData.Length == 0) return;

                lock (sync)
                {
                    captureTime = raw.Timeval.Date.ToLocalTime();
                    if (IsDuplicate(ip, udp))
                    {
                        VoipRecLib.duplicatedPackets++;
                        return;
                    }

                    if (IsMgcpPort(udp.SourcePort) || IsMgcpPort(udp.DestinationPort))
                    {
                        if (vrl.protocolMGCP) ProcessMgcp(udp);
                    }
                    else if (udp.SourcePort == 5060 || udp.DestinationPort == 5060)
                    {
                        if (vrl.protocolSIP) ProcessSip(ip, udp);
                    }
                    else
                        ProcessRtp(ip, udp);

                    CheckExpired();
                }
            }
            catch (Exception ex)
            {
                LogUtils.WriteErrLog(ex, "[OnPacketArrival] " + ex.StackTrace, true, vrl.errorFile);
            }
        }

        private static bool IsMgcpPort(int port)
        {
            return port == 2427 || port == 2727;
        }

        /// <summary>
        /// True when the same datagram (addresses, ports and payload) is in packetsWindow; otherwise
        /// it takes the oldest slot of the window.
        /// </summary>
        private bool IsDuplicate(IPPacket ip, UdpPacket udp)
        {
            PacketDuplicationInfo info = new PacketDuplicationInfo
            {
                srcHash = ip.SourceAddress.GetHashCode(),
                dstHash = ip.DestinationAddress.GetHashCode(),
                srcPort = udp.SourcePort,
                dstPort = udp.DestinationPort,
                length = udp.PayloadData.Length,
                payloadHash = 14695981039346656037UL
            };
            foreach (byte b in udp.PayloadData)
                info.payloadHash = (info.payloadHash ^ b) * 1099511628211UL;

            PacketDuplicationInfo[] window = VoipRecLib.packetsWindow;
            for (int i = 0; i < window.Length; i++)
                if (window[i].Equals(info)) return true;

            window[windowPos] = info;
            windowPos = (windowPos + 1) % window.Length;
            return false;
        }

        #region MGCP

        private void ProcessMgcp(UdpPacket udp)
        {
            if (char.IsDigit((char)udp.PayloadData[0]))
            {
                MGCP_Response response = new MGCP_Response().Parse(udp);
                if (response != null) MgcpResponse(response);
                return;
            }

            MGCP_Command command = new MGCP_Command().Parse(udp);
            if (command == null) return;
            if (VoipRecLib.logLevel > 4)
                LogUtils.WriteLog(command.mgcpVerb, command.messDescription, true, VoipRecLib.logFileName);

            MGCP_CommandProcessor.ProcessCommand(vrl, command, udp);

            MgcpConnection mconnection;
            VoipRecLib.mgcpConnections.TryGetValue(command.endPoint, out mconnection);
            if (mconnection != null) lastSeen[mconnection.connectionID] = captureTime;

            switch (command.mgcpVerb)
            {
                case "RQNT":
                    foreach (MGCP_Parameter par in command.messParameterList)
                        if (par.paramName == "S")
                            foreach (MGCP.MGCP_Parameters.SignalRequestParameter signal in par.paramValueList)
                                if (signal.paramValue.StartsWith("lcdp("))
                                    VoipRecLib.On_EvtLcdpParamReceived(signal.paramValue, command.endPoint);
                    break;
                case "CRCX":
                    if (mconnection != null && mconnection.connectionState == ConnectionState.connectStarted)
                        VoipRecLib.On_EvtUsedConnectionsQty(VoipRecLib.sipConnections.Count, VoipRecLib.mgcpConnections.Count);
                    break;
                case "MDCX":
                    if (mconnection != null && mconnection.connectionState == ConnectionState.connectedModified)
                    {
                        mconnection.ModifiedTime = captureTime;
                        VoipRecLib.On_EvtMGCP_CallModified(mconnection.chnIndex, mconnection.protocol, mconnection.CallerIP?.ToString(), mconnection.CallerID,
                            mconnection.CalleeIP?.ToString(), mconnection.CalleeID, mconnection.InitTime, mconnection.ModifiedTime, mconnection.connectionID,
                            AudioFilePath(mconnection.audioFolder, mconnection.audioFileName), (int)mconnection.callDir);
                    }
                    break;
                case "DLCX":
                    if (mconnection != null && mconnection.SeenBYE)
                        EndMgcpCall(mconnection, 1);
                    break;
            }
        }

        /// <summary>
        /// The answer to a CRCX connects its call: 2xx gives CallConnected and starts the
        /// recording, an error code ends the call.
        /// </summary>
        private void MgcpResponse(MGCP_Response response)
        {
            MgcpConnection mconnection = VoipRecLib.mgcpConnections.Values.FirstOrDefault(c =>
                c.connectionState == ConnectionState.connectStarted && c.mgcpConnectTransactionID == response.transactionID);
            if (mconnection == null) return;
            lastSeen[mconnection.connectionID] = captureTime;
            mconnection.Acknowledged = true;

            if (response.responseCode < 200 || response.responseCode > 299)
            {
                EndMgcpCall(mconnection, 0);
                return;
            }

            // The endpoint of the answer's session description: what the phone sends.
            IPEndPoint answerEndPoint = null;
            if (MGCP_Message.sdp?.Connection != null)
            {
                foreach (LumiSoft.Net.SDP.SDP_MediaDescription media in MGCP_Message.sdp.MediaDescriptions)
                {
                    if (media.MediaType != "audio") continue;
                    answerEndPoint = new IPEndPoint(IPAddress.Parse(MGCP_Message.sdp.Connection.Address), media.Port);
                    if (!mconnection.rtpEndPointList.Contains(answerEndPoint)) mconnection.rtpEndPointList.Add(answerEndPoint);
                    break;
                }
            }

            mconnection.connectionState = ConnectionState.connected;
            mconnection.CallConnected = true;
            mconnection.ConnectTime = captureTime;
            mconnection.ModifiedTime = captureTime;
            string audioFile = AudioFilePath(mconnection.audioFolder, mconnection.audioFileName);
            VoipRecLib.On_EvtCallConnected(mconnection.chnIndex, mconnection.protocol, mconnection.CallerIP?.ToString(), mconnection.CallerID,
                mconnection.CalleeIP?.ToString(), mconnection.CalleeID, mconnection.InitTime, mconnection.ConnectTime, mconnection.connectionID,
                audioFile, (int)mconnection.callDir);
            StartRecording(mconnection.connectionID, mconnection.protocol, mconnection.chnIndex, audioFile, mconnection.rtpEndPointList, answerEndPoint);
            PrintMgcpConnectionList();
        }

        /// <summary>
        /// Ends an MGCP call: hands its recording to the host, raises CallIdle and frees its channel.
        /// </summary>
        private void EndMgcpCall(MgcpConnection mconnection, int reason)
        {
            mconnection.EndTime = captureTime;
            mconnection.connectionState = ConnectionState.deleted;
            FinishRecording(mconnection.connectionID, mconnection.CanceledByCallSynchro);
            VoipRecLib.On_EvtCallIdle(mconnection.chnIndex, mconnection.protocol, mconnection.CallerIP?.ToString(), mconnection.CallerID,
                mconnection.CalleeIP?.ToString(), mconnection.CalleeID, mconnection.InitTime, mconnection.ConnectTime, mconnection.EndTime,
                mconnection.connectionID, AudioFilePath(mconnection.audioFolder, mconnection.audioFileName), 1, reason, (int)mconnection.callDir,
                mconnection.receivedDTMFstring);
            VoipRecLib.mgcpConnections.Remove(mconnection.connectionID);
            FreeChannel(mconnection.connectionID);
            PrintMgcpConnectionList();
        }

        /// <summary>
        /// Prints the tracked MGCP connections to the console.
        /// </summary>
        public static void PrintMgcpConnectionList()
        {
            if (VoipRecLib.logLevel < 4) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("MGCP CONNECTIONS: " + VoipRecLib.mgcpConnections.Count);
            foreach (MgcpConnection c in VoipRecLib.mgcpConnections.Values.ToList())
                sb.Append("\r\n" + c.connectionID + " ch " + c.chnIndex + " " + c.connectionState + " " + c.phoneState + " " + c.callDir +
                    " caller " + c.CallerID + " callee " + c.CalleeID + " dialed " + c.dialed + " owner " + c.ownerDN);
            TcpConsole.WriteLine(sb.ToString());
        }

        #endregion

        #region SIP

        /// <summary>
        /// One SipConnection per Call-ID, from an INVITE that the black and white lists let
        /// through: 2xx to the INVITE connects it, BYE ends it, CANCEL or an error answer ends it
        /// unconnected.
        /// </summary>
        private void ProcessSip(IPPacket ip, UdpPacket udp)
        {
            SIP_Message message;
            try
            {
                message = SIP_Message.Parse(udp.PayloadData);
            }
            catch (FormatException)
            {
                return;
            }
            string callID = message.CallID;
            if (callID == null) return;
            SipConnection sconnection;
            VoipRecLib.sipConnections.TryGetValue(callID, out sconnection);
            SIP_Request request = message as SIP_Request;

            if (request != null && request.Method == "INVITE" && sconnection == null)
            {
                if (SipFilters.IsRecordRequired(request).IsRequired) SipInvite(request, ip, udp);
                return;
            }
            if (sconnection == null) return;
            lastSeen[callID] = captureTime;

            if (request != null)
            {
                if (request.Method == "INVITE") AddSdpEndPoint(message, sconnection.rtpEndPointList);
                if (request.Method == "BYE") EndSipCall(sconnection, request.From?.Tag == sconnection.From.Tag ? 2 : 3);
                if (request.Method == "CANCEL" && !sconnection.CallConnected) EndSipCall(sconnection, -1);
                return;
            }

            SIP_Response response = (SIP_Response)message;
            if (message.CSeq?.RequestMethod != "INVITE" || response.StatusCode < 200) return;
            if (response.StatusCode >= 300)
            {
                if (!sconnection.CallConnected) EndSipCall(sconnection, response.StatusCode == 486 || response.StatusCode == 600 ? 4 : -1);
                return;
            }
            IPEndPoint answerEndPoint = AddSdpEndPoint(message, sconnection.rtpEndPointList);
            if (sconnection.CallConnected) return;

            sconnection.CallConnected = true;
            sconnection.ConnectTime = captureTime;
            string audioFile = AudioFilePath(VoipRecLib.audioFolder, sconnection.audioFileName);
            VoipRecLib.On_EvtCallConnected(sconnection.chnIndex, "SIP", sconnection.CallerIP, sconnection.From.Address.ToStringValue(),
                sconnection.CalleeIP, sconnection.To.Address.ToStringValue(), sconnection.InitTime, sconnection.ConnectTime, callID, audioFile, (int)sconnection.callDir);
            StartRecording(callID, "SIP", sconnection.chnIndex, audioFile, sconnection.rtpEndPointList, answerEndPoint);
        }

        private void SipInvite(SIP_Request request, IPPacket ip, UdpPacket udp)
        {
            SipConnection sconnection = new SipConnection
            {
                connectionID = request.CallID,
                From = request.From,
                To = request.To,
                RequestedUri = request.RequestUri as LumiSoft.Net.SIP_Uri,
                CallerIP = ip.SourceAddress + ":" + udp.SourcePort,
                CalleeIP = ip.DestinationAddress + ":" + udp.DestinationPort,
                InitTime = captureTime
            };
            if (sconnection.From == null || sconnection.To == null) return;
            sconnection.CallerID = sconnection.From.Address.Uri.Value;
            sconnection.CalleeID = sconnection.To.Address.Uri.Value;
            // A request to the PBX (or its NAT address) comes in from outside.
            string host = sconnection.RequestedUri?.Host;
            sconnection.callDir = host != null && (host == VoipRecLib.pbxIP || host == vrl.natIP) ? MgcpConnection.CallDirection.incoming : MgcpConnection.CallDirection.outgoing;
            AddSdpEndPoint(request, sconnection.rtpEndPointList);
            sconnection.chnIndex = VoipRecLib.connectionsArray.Add(sconnection.connectionID);
            if (sconnection.chnIndex == -1) return;
            string callerID = sconnection.From.Address.ToStringValue(), calleeID = sconnection.To.Address.ToStringValue();
            sconnection.audioFileName = VoipRecLib.On_EvtGetWavFileName(sconnection.chnIndex, "SIP", sconnection.connectionID, callerID, calleeID);
            VoipRecLib.sipConnections.Add(sconnection.connectionID, sconnection);
            lastSeen[sconnection.connectionID] = captureTime;

            VoipRecLib.On_EvtCallOffered(sconnection.chnIndex, "SIP", sconnection.CallerIP, callerID, sconnection.CalleeIP, calleeID, sconnection.InitTime,
                sconnection.connectionID, AudioFilePath(VoipRecLib.audioFolder, sconnection.audioFileName), (int)sconnection.callDir, sconnection.connectionID);
            VoipRecLib.On_EvtUsedConnectionsQty(VoipRecLib.sipConnections.Count, VoipRecLib.mgcpConnections.Count);
        }

        /// <summary>Adds the audio address of the message's session description, if it has one, and returns it.</summary>
        private static IPEndPoint AddSdpEndPoint(SIP_Message message, List<IPEndPoint> endPoints)
        {
            if (message.Data.Length == 0) return null;
            LumiSoft.Net.SDP.SDP_Message sdp;
            try
            {
                sdp = LumiSoft.Net.SDP.SDP_Message.Parse(System.Text.Encoding.UTF8.GetString(message.Data));
            }
            catch (FormatException)
            {
                return null;
            }
            LumiSoft.Net.SDP.SDP_MediaDescription media = sdp?.MediaDescriptions.FirstOrDefault(m => m.MediaType == "audio");
            LumiSoft.Net.SDP.SDP_Connection connection = media?.Connection ?? sdp?.Connection;
            if (media == null || connection == null) return null;
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(connection.Address), media.Port);
            if (!endPoints.Contains(ep)) endPoints.Add(ep);
            return ep;
        }

        private void EndSipCall(SipConnection sconnection, int reason)
        {
            sconnection.EndTime = captureTime;
            sconnection.Finalized = true;
            FinishRecording(sconnection.connectionID, sconnection.CanceledByCallSynchro);
            VoipRecLib.On_EvtCallIdle(sconnection.chnIndex, "SIP", sconnection.CallerIP, sconnection.From.Address.ToStringValue(), sconnection.CalleeIP,
                sconnection.To.Address.ToStringValue(), sconnection.InitTime, sconnection.ConnectTime, sconnection.EndTime, sconnection.connectionID,
                AudioFilePath(VoipRecLib.audioFolder, sconnection.audioFileName), 1, reason, (int)sconnection.callDir, "");
            VoipRecLib.sipConnections.Remove(sconnection.connectionID);
            FreeChannel(sconnection.connectionID);
        }

        #endregion

        #region Calls, channels and expiry

        private static string AudioFilePath(string folder, string name)
        {
            return string.IsNullOrEmpty(name) ? name : (folder ?? VoipRecLib.audioFolder) + "\\" + name;
        }

        private void FreeChannel(string connectionID)
        {
            lastSeen.Remove(connectionID);
            if (VoipRecLib.connectionsArray.Remove(connectionID) != -1)
                VoipRecLib.On_EvtArrayItemCleared();
            VoipRecLib.On_EvtUsedConnectionsQty(VoipRecLib.sipConnections.Count, VoipRecLib.mgcpConnections.Count);
        }

        /// <summary>
        /// A call that another part removed (the MGCP state machine, the host) has its recording
        /// finished and its channel freed. Every 10 s of capture time: a call with no packet for
        /// expirySeconds is ended and reported through RequestExpired.
        /// </summary>
        private void CheckExpired()
        {
            foreach (string id in lastSeen.Keys.Where(k => !VoipRecLib.mgcpConnections.ContainsKey(k) && !VoipRecLib.sipConnections.ContainsKey(k)).ToList())
            {
                FinishRecording(id, false);
                FreeChannel(id);
            }
            if ((captureTime - lastExpiryCheck).TotalSeconds < 10) return;
            lastExpiryCheck = captureTime;
            foreach (var item in lastSeen.Where(x => (captureTime - x.Value).TotalSeconds > expirySeconds).ToList())
            {
                MgcpConnection mconnection;
                SipConnection sconnection;
                if (VoipRecLib.mgcpConnections.TryGetValue(item.Key, out mconnection))
                {
                    VoipRecLib.On_EvtRequestExpired(mconnection.chnIndex);
                    EndMgcpCall(mconnection, 5);
                }
                else if (VoipRecLib.sipConnections.TryGetValue(item.Key, out sconnection))
                {
                    VoipRecLib.On_EvtRequestExpired(sconnection.chnIndex);
                    EndSipCall(sconnection, 5);
                }
            }
        }

        #endregion

        #region RTP and recording

        /// <summary>
        /// Opens the WAV of a connected call, when it holds a licensed channel and the host has
        /// not cancelled it.
        /// </summary>
        private void StartRecording(string connectionID, string protocol, int chnIndex, string audioFile, List<IPEndPoint> endPoints, IPEndPoint answerEndPoint)
        {
            if (chnIndex < 0 || chnIndex >= vrl.licensedChnQty || string.IsNullOrEmpty(audioFile) || recordings.ContainsKey(connectionID))
                return;
            try
            {
                recordings[connectionID] = new CallRecording(audioFile + ".wav", captureTime)
                {
                    connectionID = connectionID, protocol = protocol, chnIndex = chnIndex,
                    endPoints = endPoints, answerEndPoint = answerEndPoint
                };
            }
            catch (Exception ex)
            {
                LogUtils.WriteErrLog(ex, "[StartRecording] " + audioFile, true, vrl.errorFile);
            }
        }

        /// <summary>
        /// Closes the WAV of a call and hands it to the host: StartRecord's answer comes back with
        /// RecordCompleted, raised on a worker (one completion after another), so the host's
        /// conversion and database work do not hold up capture. A call cancelled by the host
        /// loses its file instead.
        /// </summary>
        private void FinishRecording(string connectionID, bool cancelled)
        {
            CallRecording rec;
            if (!recordings.TryGetValue(connectionID, out rec)) return;
            recordings.Remove(connectionID);
            TimeSpan total = rec.Close();
            if (cancelled)
            {
                File.Delete(rec.fileName);
                return;
            }
            object channel = VoipRecLib.On_EvtStartRecord(rec.chnIndex);
            if (channel != null)
                completions = completions.ContinueWith(t => CompleteRecord(channel, rec.chnIndex, rec.protocol, total));
        }

        private void CompleteRecord(object channel, int chnIndex, string protocol, TimeSpan total)
        {
            try
            {
                VoipRecLib.On_EvtRecordCompletetd(channel, chnIndex, protocol, total);
            }
            catch (Exception ex)
            {
                LogUtils.WriteErrLog(ex, "[RecordCompleted] " + ex.StackTrace, true, vrl.errorFile);
            }
        }

        /// <summary>Capture has stopped: every open recording is finished and handed to the host.</summary>
        public void FinishRecordings()
        {
            lock (sync)
                foreach (string id in recordings.Keys.ToList())
                    FinishRecording(id, false);
        }

        /// <summary>
        /// RTP of a connected call: live listening gets the datagram, PCMU/PCMA payloads go into
        /// the call's WAV. Direction 1 is what the answering party (the SDP of the 2xx to the
        /// INVITE or CRCX) sends, direction 0 the other party, whichever address it moves to.
        /// </summary>
        private void ProcessRtp(IPPacket ip, UdpPacket udp)
        {
            if (recordings.Count == 0 || udp.PayloadData.Length < 12 || (udp.PayloadData[0] >> 6) != 2) return;
            IPEndPoint src = new IPEndPoint(ip.SourceAddress, udp.SourcePort);
            IPEndPoint dst = new IPEndPoint(ip.DestinationAddress, udp.DestinationPort);
            CallRecording rec = recordings.Values.FirstOrDefault(r => r.endPoints.Contains(src) || r.endPoints.Contains(dst));
            if (rec == null) return;
            lastSeen[rec.connectionID] = captureTime;
            int direction = src.Equals(rec.answerEndPoint) ? 1 : 0;

            if (VoipRecLib.listenedChannelsList != null && VoipRecLib.listenedChannelsList.Contains(rec.chnIndex))
                VoipRecLib.On_EvtAudioBufferReceived(rec.chnIndex, rec.protocol, rec.connectionID, direction, udp);

            MgcpConnection mconnection;
            if (VoipRecLib.mgcpConnections.TryGetValue(rec.connectionID, out mconnection) && mconnection.paused) return;

            RtpPacket rtp = new RtpPacket(new ByteArraySegment(udp.PayloadData), udp);
            byte[] payload = rtp.PayloadData;
            if (payload == null || (rtp.PayloadType != 0 && rtp.PayloadType != 8)) return;
            short[] samples = new short[payload.Length];
            for (int i = 0; i < payload.Length; i++)
                samples[i] = rtp.PayloadType == 0 ? MuLawDecoder.MuLawToLinearSample(payload[i]) : ALawDecoder.ALawToLinearSample(payload[i]);

            long limit = VoipRecLib.IsLicensed ? long.MaxValue : (long)unlicensedSeconds * sampleRate;
            if (rec.Add(direction, rtp.SsrcIdentifier, rtp.Timestamp, samples, captureTime, limit) && !rec.inProgress)
            {
                rec.inProgress = true;
                RaiseInProgress(rec.connectionID);
            }
        }

        private void RaiseInProgress(string connectionID)
        {
            MgcpConnection c;
            SipConnection s;
            if (VoipRecLib.mgcpConnections.TryGetValue(connectionID, out c))
                VoipRecLib.On_EvtCallInProgress(c.chnIndex, c.protocol, c.CallerIP?.ToString(), c.CallerID, c.CalleeIP?.ToString(), c.CalleeID,
                    c.InitTime, c.ConnectTime, c.connectionID, AudioFilePath(c.audioFolder, c.audioFileName), (int)c.callDir);
            else if (VoipRecLib.sipConnections.TryGetValue(connectionID, out s))
                VoipRecLib.On_EvtCallInProgress(s.chnIndex, "SIP", s.CallerIP, s.From.Address.ToStringValue(), s.CalleeIP, s.To.Address.ToStringValue(),
                    s.InitTime, s.ConnectTime, s.connectionID, AudioFilePath(VoipRecLib.audioFolder, s.audioFileName), (int)s.callDir);
        }

        /// <summary>
        /// The WAV of one call: 8 kHz 16-bit mono, both directions mixed. Each direction is placed
        /// by its RTP timestamps, starting where its first packet arrived after the connect; the
        /// last second stays in memory for mixing, older samples go to the file.
        /// </summary>
        private class CallRecording
        {
            public string connectionID, protocol, fileName;
            public int chnIndex;
            public bool inProgress;
            public List<IPEndPoint> endPoints;
            public IPEndPoint answerEndPoint;

            private readonly WaveFileWriter writer;
            private readonly DateTime start;
            private readonly long[] offset = { -1, -1 };
            private readonly uint[] firstTs = new uint[2], lastTs = new uint[2], ssrc = new uint[2];
            private readonly List<int> mix = new List<int>();
            private long mixStart;

            public CallRecording(string fileName, DateTime start)
            {
                this.fileName = fileName;
                this.start = start;
                writer = new WaveFileWriter(fileName, new WaveFormat(sampleRate, 16, 1));
            }

            /// <summary>Mixes the samples in; false when none of them fell inside the limit.</summary>
            public bool Add(int dir, uint packetSsrc, uint ts, short[] samples, DateTime time, long limit)
            {
                // A new source, or a timestamp jump of more than 10 s, starts the direction again
                // where the packet arrived.
                if (offset[dir] < 0 || ssrc[dir] != packetSsrc || Math.Abs((long)(int)(ts - lastTs[dir])) > 10 * sampleRate)
                {
                    offset[dir] = Math.Max(0, (long)((time - start).TotalSeconds * sampleRate));
                    firstTs[dir] = ts;
                    ssrc[dir] = packetSsrc;
                }
                lastTs[dir] = ts;
                int delta = (int)(ts - firstTs[dir]);
                if (delta < 0) return false;
                long pos = offset[dir] + delta;

                bool added = false;
                for (int i = 0; i < samples.Length; i++)
                {
                    long p = pos + i;
                    if (p < mixStart) continue;
                    if (p >= limit) break;
                    while (mixStart + mix.Count <= p) mix.Add(0);
                    mix[(int)(p - mixStart)] += samples[i];
                    added = true;
                }
                if (mix.Count > 2 * sampleRate) Flush(mix.Count - sampleRate);
                return added;
            }

            private void Flush(int count)
            {
                short[] buf = new short[count];
                for (int i = 0; i < count; i++)
                    buf[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mix[i]));
                writer.WriteSamples(buf, 0, count);
                mix.RemoveRange(0, count);
                mixStart += count;
            }

            public TimeSpan Close()
            {
                Flush(mix.Count);
                TimeSpan total = writer.TotalTime;
                writer.Dispose();
                return total;
            }
        }

        #endregion
    }
}
