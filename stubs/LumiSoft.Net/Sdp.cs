// Stand-in for the SDP part of the LumiSoft.Net library (namespace LumiSoft.Net.SDP), which no
// package serves. It has only what VRL reads: a session description parsed from text, its
// connection (c=) and media (m=) lines, and the text written back. Parsing starts at the first
// "v=" line, because VRL hands it whole MGCP datagrams (verb line and parameter lines before the
// session description) and SIP bodies alike, and stops at the first line that is not "x=value".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LumiSoft.Net.SDP
{
    /// <summary>A session description (RFC 4566).</summary>
    public class SDP_Message
    {
        // Session lines other than c= and m=, as (type letter, value), in the order read.
        private readonly List<KeyValuePair<char, string>> lines = new List<KeyValuePair<char, string>>();

        /// <summary>Session-level connection (c=), null if there is none.</summary>
        public SDP_Connection Connection { get; set; }

        /// <summary>The media descriptions (m= lines with the lines under them), in order.</summary>
        public List<SDP_MediaDescription> MediaDescriptions { get; } = new List<SDP_MediaDescription>();

        /// <summary>Parses the session description that starts at the first "v=" line of text;
        /// returns null if text has no "v=" line. Throws FormatException on a malformed c= or m= line.</summary>
        public static SDP_Message Parse(string text)
        {
            string[] all = text.Replace("\r\n", "\n").Split('\n');
            int start = Array.FindIndex(all, l => l.StartsWith("v="));
            if (start < 0) return null;

            SDP_Message sdp = new SDP_Message();
            SDP_MediaDescription media = null;
            for (int i = start; i < all.Length; i++)
            {
                string line = all[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                if (line.Length < 2 || line[1] != '=' || !char.IsLetter(line[0])) break;
                char type = line[0];
                string value = line.Substring(2).Trim();
                if (type == 'm')
                {
                    media = SDP_MediaDescription.Parse(value);
                    sdp.MediaDescriptions.Add(media);
                }
                else if (type == 'c' && media != null) media.Connection = SDP_Connection.Parse(value);
                else if (type == 'c') sdp.Connection = SDP_Connection.Parse(value);
                else if (media != null) media.Lines.Add(new KeyValuePair<char, string>(type, value));
                else sdp.lines.Add(new KeyValuePair<char, string>(type, value));
            }
            return sdp;
        }

        /// <summary>Writes the session description as text, one "x=value" line each, ending in CRLF.</summary>
        public string ToStringData()
        {
            StringBuilder sb = new StringBuilder();
            WriteLines(sb, lines, Connection, "vosiuepcbtrzka");
            foreach (SDP_MediaDescription media in MediaDescriptions)
            {
                sb.Append("m=" + media.MediaType + " " + media.Port + " " + media.Protocol + " " + string.Join(" ", media.MediaFormats) + "\r\n");
                WriteLines(sb, media.Lines, media.Connection, "icbka");
            }
            return sb.ToString();
        }

        // Writes lines plus the c= line, in the order of the letters in order (RFC 4566 section 5);
        // lines of one letter keep the order they were read in.
        internal static void WriteLines(StringBuilder sb, List<KeyValuePair<char, string>> lines, SDP_Connection connection, string order)
        {
            var all = new List<KeyValuePair<char, string>>(lines);
            if (connection != null) all.Add(new KeyValuePair<char, string>('c', connection.ToValue()));
            foreach (var line in all.OrderBy(l => order.IndexOf(l.Key) < 0 ? order.Length : order.IndexOf(l.Key)))
                sb.Append(line.Key + "=" + line.Value + "\r\n");
        }
    }

    /// <summary>A connection line (c=): network type, address type and address.</summary>
    public class SDP_Connection
    {
        // What followed the address after '/' (multicast TTL / count), written back as read.
        private string suffix = "";

        /// <summary>Network type, "IN".</summary>
        public string NetType { get; set; }

        /// <summary>Address type, "IP4" or "IP6".</summary>
        public string AddressType { get; set; }

        /// <summary>The connection address (without any "/ttl" suffix).</summary>
        public string Address { get; set; }

        /// <summary>Makes a connection line for an address.</summary>
        public SDP_Connection(string netType, string addressType, string address)
        {
            NetType = netType; AddressType = addressType; Address = address;
        }

        /// <summary>Parses the value of a c= line, "IN IP4 192.0.2.1".</summary>
        public static SDP_Connection Parse(string value)
        {
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) throw new FormatException("Invalid SDP c= line: " + value);
            int slash = parts[2].IndexOf('/');
            SDP_Connection connection = new SDP_Connection(parts[0], parts[1], slash < 0 ? parts[2] : parts[2].Substring(0, slash));
            if (slash >= 0) connection.suffix = parts[2].Substring(slash);
            return connection;
        }

        /// <summary>The value of the c= line.</summary>
        public string ToValue()
        {
            return NetType + " " + AddressType + " " + Address + suffix;
        }
    }

    /// <summary>A media description: the m= line and the lines under it.</summary>
    public class SDP_MediaDescription
    {
        // Lines under the m= line other than c=, as (type letter, value).
        internal readonly List<KeyValuePair<char, string>> Lines = new List<KeyValuePair<char, string>>();

        /// <summary>Media type, "audio", "video", ...</summary>
        public string MediaType { get; set; }

        /// <summary>Transport port (the RTP port for audio).</summary>
        public int Port { get; set; }

        /// <summary>Transport protocol, "RTP/AVP".</summary>
        public string Protocol { get; set; }

        /// <summary>Media formats (RTP payload type numbers for RTP/AVP), "0", "8", "101".</summary>
        public List<string> MediaFormats { get; } = new List<string>();

        /// <summary>Media-level connection (c= under this m= line), null if there is none.</summary>
        public SDP_Connection Connection { get; set; }

        /// <summary>Makes a media description.</summary>
        public SDP_MediaDescription(string mediaType, int port, string protocol, params string[] mediaFormats)
        {
            MediaType = mediaType; Port = port; Protocol = protocol;
            MediaFormats.AddRange(mediaFormats);
        }

        /// <summary>Parses the value of an m= line, "audio 49170 RTP/AVP 0 8".</summary>
        public static SDP_MediaDescription Parse(string value)
        {
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) throw new FormatException("Invalid SDP m= line: " + value);
            // "49170/2" is a port and a port count; the count is not kept.
            int port = int.Parse(parts[1].Split('/')[0]);
            return new SDP_MediaDescription(parts[0], port, parts[2], parts.Skip(3).ToArray());
        }
    }
}
