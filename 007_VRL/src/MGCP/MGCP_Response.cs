using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using PacketDotNet;
using LumiSoft.Net.SDP;

namespace VRL.MGCP
{
    /// <summary>
    /// Parses one captured response datagram. sentFromIP and udpPort are static and are overwritten
    /// by each Parse.
    /// </summary>
    class MGCP_Response : MGCP_Message
    {
        public static IPAddress sentFromIP;
        public static int udpPort;

        public MGCP_Response()
        {
        }

        public MGCP_Response Parse(UdpPacket udpPacket)
        {
            sentFromIP = ((IPPacket)udpPacket.ParentPacket).SourceAddress;
            udpPort = udpPacket.SourcePort;
        return Parse(udpPacket.PayloadData);
        }

        public MGCP_Response Parse(byte[] bytes)
        {
            // CR and LF are separate separators, so a CRLF ending leaves an empty entry between
            // lines. Those entries are skipped below.
            string[] lines = Encoding.Default.GetString(bytes).Split(new char[] {'\r', '\n'});

            sdp = null;

            try
            {
                string[] firstLine = lines[0].Split(' ');
                // Convert.ToInt16 throws for a non-numeric code or one outside -32768..32767,
                // which makes Parse return null. "200 1201 OK" gives 200.
                responseCode = Convert.ToInt16(firstLine[0]);
                transactionID = firstLine[1];
                if (firstLine.Length > 2)
                {
                    // Only the third token is kept: "200 1201 Connection OK" gives "Connection".
                    responseString = firstLine[2];
                }

                if (lines.Length > 1)
                {
                    int lastIdx = lines.Length;
                    // Unlike commands, every response is checked for a session description,
                    // whatever its code.
                    CheckSdpExists(lines, bytes, ref lastIdx);

                    for (int i = 1; i < lastIdx; i++)
                        if(!string.IsNullOrEmpty(lines[i]))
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

        /// <summary>
        /// Scans for "v=" lines. lastIdx moves to such a line only if the whole payload parses as a
        /// session description; otherwise later "v=" lines are tried, each one re-parsing the full
        /// payload.
        /// </summary>
        private static void CheckSdpExists(string[] messLines, byte[] bytes, ref int lastIdx)
        {
            for (int i = 1; i < lastIdx; i++)
            {
                if (messLines[i].StartsWith("v="))
                {
                    try
                    {
                        sdp = SDP_Message.Parse(Encoding.Default.GetString(bytes));
                    }
                    catch
                    {
                    }

                    if (sdp != null)
                    {
                        lastIdx = i;
                        break;
                    }
                }
            }
        }

        public string ToStringDescription(MGCP_Response mgcpResponse)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\tRESPONSE SENT FROM: " + sentFromIP + ":" + udpPort).
                AppendLine("\tRESPONSE CODE: " + responseCode).
                AppendLine("\tTRANSACTION ID: " + transactionID).
                AppendLine("\tRESPONSE STRING: " + responseString);

            return ParametersToString(sb, false);
        }
    }
}
