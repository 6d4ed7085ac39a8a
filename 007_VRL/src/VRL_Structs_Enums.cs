/*
 * Declares only callback delegate signatures and two enums, so nothing here runs. Most callbacks
 * take a channel index and a protocol string first, followed by caller and callee details,
 * identifiers and times. The enums live in a nested MGCP namespace and use implicit values, so
 * each member's number is its position.
 */
using System;
using PacketDotNet;

namespace VRL
{
	/// <summary>
	/// Both file-name delegates have identical parameters; whichever handler is attached supplies
	/// the returned name.
	/// </summary>
	public delegate string cbGetRawDatFileName (int ChanIndex,String protocol, string uniqueID, string CallerID, string CalleeID);
	public delegate string cbGetWavFileName (int ChanIndex,String protocol, string uniqueID, string CallerID, string CalleeID);

	//SIP Task
	public delegate void cbCallOffered (int ChanIndex,String protocol,string CallerIP,string CallerID,string CalleeIP,string CalleeID,DateTime CallTime,string UniqueID,string AudioFile,int CallDir,String connectionID,String comment="") ;
	public delegate void cbCallInProgress(int ChanIndex,String protocol,string CallerIP, string CallerID,  string CalleeIP,  string CalleeID, DateTime InitTime,  DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir);
	public delegate void cbCallUpdated (int ChanIndex,String protocol, string CallerIP, string CallerID,  string CalleeIP,  string CalleeID, DateTime InitTime, DateTime ConnectTime, string UniqueID, string AudioFile, int CallDir,String comment="");
	/// <summary>
	/// Passes the channel as an untyped Object beside its index.
	/// </summary>
	public delegate void cbCallRecordCompleted(Object vr2channel,Int32 ChanIndex,String protocol, TimeSpan wavTotalTime);
    public delegate void cbCallInfo (int ChanIndex,String protocol, string CallerIP,  string CallerID, string CalleeIP,  string CalleeID, string UniqueID, string AudioFile, int CallDir);
	public delegate void cbRtpPacketReceived(int ChanIndex,String protocol, string UniqueID,Int32 Direction, UdpPacket udpPacket);

	//MGCP Task
	public delegate void cbMGCPCallModified (int ChanIndex,String protocol,string CallerIP,string CallerID,string CalleeIP,string CalleeID,DateTime InitTime,DateTime ConnectTime , string UniqueID , string AudioFile, int CallDir);

	//SIP-T Task
	public delegate void cbCallSIPInfo (Int32 ChanIndex,String protocol, string CallerIP,  string CallerID, string CalleeIP,  string CalleeID, String UniqueID,string RequestURI,string ContactAddr,string PAssertedIdentity,string PChargingVector,string SIPCallID,string SIPInviteMsg);

	/// <summary>
	/// Returns Object, so callers must cast the result.
	/// </summary>
	public delegate Object cbRecording (int ChanIndex);
	#region MGCP_KeysStatesTones
	namespace MGCP.MGCP_Parameters.KeysStatesTones
	{

		public enum KeyStates
		{
			/// <summary>
			/// The values run 0 to 4 in listed order, so reordering changes any stored numbers.
			/// </summary>
			g24i,r24i,ron,gon,off
		}

		public enum Keys
		{
			/// <summary>
			/// Because none is listed last, a default Keys value is fk0301, not none.
			/// </summary>
			fk0301,fk0a00,fk0a01,fk0a02,fk0a04,fk0a05,fk0a06,fk0c00,fkoc23,fk0100,fk0200
			,
			fk0730,fk0731,fk0732,fk0733,fk0734,fk0735,fk0736,fk0737,fk0738,
			fk0739,fk072a,fk0723,fk0b00,fk0b01,fk0b03,fk0bo4,fk0b05,fk0b06,
			fk0b07,fk0b09,fk0b0a,fk0b10,fk0d00,fk0d01,fk0d02,fk0d03,none

		}
	}
	#endregion
}
