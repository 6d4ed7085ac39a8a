using System;
using PacketDotNet;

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
}
