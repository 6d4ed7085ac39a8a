using System;
using System.Collections.Generic;
using System.Net;
using KeysStatesTones = VRL.MGCP.MGCP_Parameters.KeysStatesTones;

namespace VRL
{
    /// <summary>
    /// One tracked MGCP call, kept in VoipRecLib.mgcpConnections under its endpoint name.
    /// </summary>
    public class MgcpConnection
    {
        /// <summary>
        /// The values are the CallDir numbers handed to the host: 1 outgoing, 2 incoming, as the
        /// records' DIRECTION column and Vr2Directions count them.
        /// </summary>
        public enum CallDirection { undefined = 0, outgoing = 1, incoming = 2 }

        public class KeysPressed
        {
            public KeysStatesTones.Keys LastKeyPressed = KeysStatesTones.Keys.none;
        }

        public string connectionID, dialed, dialedName, caller, callerName, ownerDN, ownerName, CallerID, CalleeID, protocol;
        public string audioFileName, rawDataFileName, audioFolder, Comment, receivedDTMFstring;
        public string mgcpConnectTransactionID, mgcpModifyTransactionID, mgcpDeleteTransactionID, ConnectionModeValue, reason;
        public ConnectionState connectionState;
        public PhoneState phoneState;
        public IPAddress CallerIP, CalleeIP;
        public int chnIndex, CallerRTPPort, CalleeRTPPort;
        public CallDirection callDir;
        public DateTime InitTime, ConnectTime, EndTime, ModifiedTime;
        public bool IsPickedUp, IsInitiatedOnCO, CTI_Initiated, CallConnected, paused, SeenBYE, Acknowledged;
        public bool CanceledByCallSynchro { get; set; }
        public List<IPEndPoint> rtpEndPointList;
        public KeysPressed PressedKeys;

        public MgcpConnection(string endpoint)
        {
            connectionID = endpoint;
            // No channel until CRCX takes one from connectionsArray.
            chnIndex = -1;
            rtpEndPointList = new List<IPEndPoint>();
            PressedKeys = new KeysPressed();
            // The phone's own number, from the table SetMgcpPhonesReference fills.
            ownerDN = VoipRecLib.GetExtByMac(endpoint);
        }
    }

    /// <summary>
    /// One tracked SIP dialog, kept in VoipRecLib.sipConnections under its Call-ID.
    /// </summary>
    public class SipConnection
    {
        public string connectionID;
        /// <summary>"sip:user@host" of the From and To headers.</summary>
        public string CallerID, CalleeID;
        /// <summary>"ip:port" of the INVITE's sender and receiver.</summary>
        public string CallerIP, CalleeIP;
        public string audioFileName;
        public int chnIndex = -1;
        public MgcpConnection.CallDirection callDir;
        public DateTime InitTime, ConnectTime, EndTime;
        public bool CallConnected, Finalized;
        /// <summary>The audio addresses of the INVITE's and the answer's session descriptions.</summary>
        public List<IPEndPoint> rtpEndPointList = new List<IPEndPoint>();
        public bool CanceledByCallSynchro { get; set; }
        public LumiSoft.Net.SIP.Message.SIP_t_From From;
        public LumiSoft.Net.SIP.Message.SIP_t_To To;
        public LumiSoft.Net.SIP_Uri RequestedUri;
    }

    /// <summary>
    /// Device mode of one MGCP endpoint ("idle", "pgmm(01)", "device_ringing_on", "destination_busy").
    /// </summary>
    public class MgcpEndPointState
    {
        public string deviceMode;
    }

    /// <summary>
    /// Channel slots 0..N-1, each holding the id of the connection recorded on it. The host
    /// creates it with its channel count.
    /// </summary>
    public class ConnectionsIndexesArray
    {
        public string[] connections;

        public ConnectionsIndexesArray(int size)
        {
            connections = new string[size];
        }

        /// <summary>The slot of id: the one it holds already, else the first free one; -1 when full.</summary>
        public int Add(string id)
        {
            lock (connections)
            {
                int idx = GetIdx(id);
                if (idx != -1) return idx;
                idx = GetAvailable();
                if (idx != -1) connections[idx] = id;
                return idx;
            }
        }

        public int GetIdx(string id)
        {
            return Array.IndexOf(connections, id);
        }

        /// <summary>The first free slot, -1 when every slot is taken.</summary>
        public int GetAvailable()
        {
            for (int i = 0; i < connections.Length; i++)
                if (string.IsNullOrEmpty(connections[i])) return i;
            return -1;
        }

        /// <summary>Frees the slot of id and returns its index, -1 if id held none.</summary>
        public int Remove(string id)
        {
            lock (connections)
            {
                int idx = GetIdx(id);
                if (idx != -1) connections[idx] = null;
                return idx;
            }
        }

        public void Clear()
        {
            lock (connections)
                Array.Clear(connections, 0, connections.Length);
        }
    }

    /// <summary>
    /// One slot of VoipRecLib.packetsWindow: what identifies a captured datagram. A struct, so
    /// every slot is its own copy.
    /// </summary>
    public struct PacketDuplicationInfo
    {
        public int srcHash, dstHash, srcPort, dstPort, length;
        public ulong payloadHash;
    }

    /// <summary>CallDir values as the recorder compares them.</summary>
    public enum Vr2Directions { Outbound = 1, Inbound = 2 }

    /// <summary>Channel states; -1 is left for a closed channel.</summary>
    public enum Vr2ChStates { chStCallIdle = 0, chStCallOffered = 1, chStCallConnected = 2, chStRecordWaiting = 3 }

    public enum Vr2AudioFormats { FileWav = 0, FileMp3 = 1, FileGsm = 2 }

    public enum Vr2LogLevels { logNone = 0 }
}
