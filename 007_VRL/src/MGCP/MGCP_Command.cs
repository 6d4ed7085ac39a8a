using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using PacketDotNet;
using LumiSoft.Net.SDP;

namespace VRL.MGCP
{
    /// <summary>
    /// Parses one captured command datagram. The address and port fields are static, so each Parse
    /// overwrites them for every command.
    /// </summary>
    class MGCP_Command : MGCP_Message
    {
        public static IPAddress sentFromIP;
        public static IPAddress sentToIP;
        public static int udpPort;

        public MGCP_Command()
        {
        }

        /// <summary>
        /// The casts throw if the parent packet is not an IP packet. They run outside the try
        /// block, so that exception reaches the caller instead of producing null.
        /// </summary>
        public MGCP_Command Parse(UdpPacket udpPacket)
        {
            sentFromIP = ((IPPacket)udpPacket.ParentPacket).SourceAddress;
            sentToIP = ((IPPacket)udpPacket.ParentPacket).DestinationAddress;
            udpPort = udpPacket.SourcePort;
           
            return Parse(udpPacket.PayloadData);
        }

        /// <summary>
        /// Returns this on success, or null if any step throws. That includes a first line with
        /// fewer than five space-separated tokens. Earlier parameters are cleared first so an
        /// instance can be reused.
        /// </summary>
        public MGCP_Command Parse(byte[] bytes)
        {
            messParameterList.Clear();

            // Removing CR first means the lines split on LF alone. Encoding.Default is the
            // machine's ANSI code page.
            string[] lines = Encoding.Default.GetString(bytes).Replace("\r", "").Split('\n');

            sdp = null;

            try
            {
                string[] firstLine = lines[0].Split(' ');
                mgcpVerb = firstLine[0];
                transactionID = firstLine[1];
                endPoint = firstLine[2];
                // The last two tokens are joined without a space: "MGCP 1.0" gives "MGCP1.0".
                version = firstLine[3] + firstLine[4];

                if (lines.Length > 1)
                {
                    int lastIdx = lines.Length;
                    // A session description is looked for only with these three verbs; for any
                    // other verb sdp stays null.
                    if ((mgcpVerb == "CRCX" || mgcpVerb == "MDCX") || mgcpVerb == "DLCX")
                    {
                        try
                        {
                            // The whole payload is handed to the SDP parser. If that fails, sdp
                            // stays null and every line is treated as a parameter.
                            sdp = SDP_Message.Parse(Encoding.Default.GetString(bytes));
                        }
                        catch
                        {
                        }
                        if (sdp != null)
                        {
                            for (int i = 0; i < lines.Length; i++)
                            {
                                // Parameters stop at the first "v=" line, so session description
                                // lines are not parsed as parameters.
                                if (lines[i].StartsWith("v="))
                                {
                                    lastIdx = i;
                                    break;
                                }
                            }
                        }
                    }

                    // Blank lines, including the separator before the session description, are
                    // skipped.
                    for (int i = 1; i < lastIdx; i++)
                        if (!string.IsNullOrEmpty(lines[i]))
                        {
                            MGCP_Parameter mgcpParameter = new MGCP_Parameter(this);
                            messParameterList.Add(mgcpParameter.GetParameter(lines[i]));
                        }
                    
                }

                messDescription = ToStringDescription(this);

                return this;
            }
            catch
            {
                return null;
            }
        }

        public string ToStringDescription(MGCP_Command mgcpRequest)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("REQUEST SENT FROM: " + sentFromIP + ":" + udpPort + " TO: " + sentToIP).
                AppendLine("NAME: " + mgcpVerb).
                AppendLine("TRANSACTION ID: " + transactionID).
                AppendLine("ENDPOINT: " + endPoint).
                AppendLine("VERSION: " + version);

            return ParametersToString(sb, true);
        }
    }
}
