using System;

namespace BradaTro.Call
{
    /// <summary>
    /// A call as the Bralerio server saw it, sent to the recorder (Base64 of BinaryFormatter) so the
    /// recorder can tie its own connection, found by RecitUniqueID and RecitConnectTimeTisks, to
    /// the parent call.
    /// </summary>
    [Serializable]
    public class RecitSynchroData
    {
        public long ParentCallNr;
        public string Protocol;
        public string CallDirection;
        public string RecitUniqueID;
        public long RecitConnectTimeTisks;
        public DateTime ConnectTime;
        public string AnsweringDevice;
        public string AnsweringDeviceName;
        public string CallingDevice;
        public string CallingDeviceName;
        public string CalledDevice;
        public string CalledDeviceName;
        public string AssosiatedCalledDevice;
        public string AssosiatedCallingDevice;
        public string NetworkCallingDevice;
        public string NetworkCalledDevice;
    }
}
