// Stand-in for the SIP part of the LumiSoft.Net library, which no package serves: the URI types
// (namespace LumiSoft.Net) and the SIP message and header types (namespace
// LumiSoft.Net.SIP.Message) that VRL, SIP_Recorder and RecItSvc name. It has only what they need:
// a request or response parsed from a UDP payload (start line, header fields with their compact
// forms, body), the From/To/CSeq/Contact values parsed, a message built in code, and a message
// written back to text. It sends nothing and keeps no dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LumiSoft.Net
{
    /// <summary>An absolute URI, "scheme:rest". sip: and sips: URIs are parsed as SIP_Uri.</summary>
    public class AbsoluteUri
    {
        private string scheme, rest;

        /// <summary>For derived URI types.</summary>
        protected AbsoluteUri() { }

        /// <summary>The scheme in lower case, "sip", "tel", ...</summary>
        public virtual string Scheme { get { return scheme; } }

        /// <summary>The whole URI text.</summary>
        public virtual string Value { get { return scheme + ":" + rest; } }

        /// <summary>Parses a URI; returns a SIP_Uri for sip: and sips:. Throws FormatException without a scheme.</summary>
        public static AbsoluteUri Parse(string value)
        {
            value = value.Trim();
            int colon = value.IndexOf(':');
            if (colon <= 0) throw new FormatException("Invalid URI: " + value);
            string scheme = value.Substring(0, colon).ToLowerInvariant();
            if (scheme == "sip" || scheme == "sips") return SIP_Uri.Parse(value);
            return new AbsoluteUri { scheme = scheme, rest = value.Substring(colon + 1) };
        }

        /// <summary>The whole URI text (Value).</summary>
        public override string ToString() { return Value; }
    }

    /// <summary>A SIP URI, "sip:user@host:port;params" (RFC 3261 section 19.1).</summary>
    public class SIP_Uri : AbsoluteUri
    {
        private string password;         // after "user:", null if none
        private string parameters = "";  // ";uri-params?headers" as written

        /// <summary>Makes "sip:user@host", or "sip:user@host:port" when port is not -1.</summary>
        public SIP_Uri(string user, string host, int port = -1)
        {
            User = user ?? ""; Host = host; Port = port;
        }

        /// <summary>True for a sips: URI.</summary>
        public bool IsSecure { get; set; }

        /// <summary>"sip" or "sips".</summary>
        public override string Scheme { get { return IsSecure ? "sips" : "sip"; } }

        /// <summary>The user part, "" if the URI has none.</summary>
        public string User { get; set; }

        /// <summary>The host: a name or an IP address (IPv6 without brackets).</summary>
        public string Host { get; set; }

        /// <summary>The port, -1 if the URI has none.</summary>
        public int Port { get; set; }

        /// <summary>The whole URI text, "sip:user@host" plus port and parameters if present.</summary>
        public override string Value
        {
            get
            {
                return Scheme + ":" + (User.Length > 0 ? User + (password != null ? ":" + password : "") + "@" : "") +
                    (Host.Contains(':') ? "[" + Host + "]" : Host) + (Port >= 0 ? ":" + Port : "") + parameters;
            }
        }

        /// <summary>Parses "sip:[user[:password]@]host[:port][;params][?headers]". Throws FormatException if malformed.</summary>
        public static new SIP_Uri Parse(string value)
        {
            value = value.Trim();
            int colon = value.IndexOf(':');
            string scheme = colon > 0 ? value.Substring(0, colon).ToLowerInvariant() : "";
            if (scheme != "sip" && scheme != "sips") throw new FormatException("Not a SIP URI: " + value);
            string rest = value.Substring(colon + 1);

            // The user part ends at the '@' before any "?headers".
            int q = rest.IndexOf('?');
            int at = (q < 0 ? rest : rest.Substring(0, q)).IndexOf('@');
            string user = at < 0 ? "" : rest.Substring(0, at);
            string password = null;
            if (user.Contains(':'))
            {
                password = user.Substring(user.IndexOf(':') + 1);
                user = user.Substring(0, user.IndexOf(':'));
            }
            rest = rest.Substring(at + 1);

            string host;
            int i;
            if (rest.StartsWith("["))
            {
                i = rest.IndexOf(']');
                if (i < 0) throw new FormatException("Invalid SIP URI host: " + value);
                host = rest.Substring(1, i - 1);
                i++;
            }
            else
            {
                i = rest.IndexOfAny(new[] { ':', ';', '?' });
                if (i < 0) i = rest.Length;
                host = rest.Substring(0, i);
            }
            if (host.Length == 0) throw new FormatException("SIP URI without host: " + value);

            int port = -1;
            if (i < rest.Length && rest[i] == ':')
            {
                int end = rest.IndexOfAny(new[] { ';', '?' }, i);
                if (end < 0) end = rest.Length;
                port = int.Parse(rest.Substring(i + 1, end - i - 1));
                i = end;
            }
            return new SIP_Uri(user, host, port) { IsSecure = scheme == "sips", password = password, parameters = rest.Substring(i) };
        }
    }
}

namespace LumiSoft.Net.SIP.Message
{
    /// <summary>A SIP request or response: start line, header fields and body (RFC 3261 section 7).</summary>
    public abstract class SIP_Message
    {
        // Compact header names (RFC 3261 section 7.3.3) and the full names they stand for.
        private static readonly Dictionary<string, string> compactNames = new Dictionary<string, string>
        {
            { "i", "Call-ID" }, { "f", "From" }, { "t", "To" }, { "v", "Via" },
            { "m", "Contact" }, { "c", "Content-Type" }, { "l", "Content-Length" },
        };

        // Header fields in order, names in full form; Content-Length is written from Data.
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        /// <summary>The first line, without CRLF.</summary>
        protected abstract string StartLine { get; }

        /// <summary>The body, an empty array if there is none.</summary>
        public byte[] Data { get; set; } = new byte[0];

        /// <summary>The header fields in order as (name, value); compact names are given in full form.</summary>
        public IEnumerable<KeyValuePair<string, string>> Headers { get { return headers; } }

        /// <summary>The value of the first header field of that name (full or compact, any case), null if none.</summary>
        public string GetHeader(string name)
        {
            return GetHeaders(name).FirstOrDefault();
        }

        /// <summary>The values of every header field of that name (full or compact, any case), in order.</summary>
        public string[] GetHeaders(string name)
        {
            name = FullName(name);
            return headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).ToArray();
        }

        /// <summary>Adds a header field after the others.</summary>
        public void AddHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(FullName(name), value));
        }

        /// <summary>Replaces every header field of that name by one with value (removes them if value is null).</summary>
        public void SetHeader(string name, string value)
        {
            name = FullName(name);
            int i = headers.FindIndex(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            if (value != null) headers.Insert(i < 0 ? headers.Count : i, new KeyValuePair<string, string>(name, value));
        }

        /// <summary>Call-ID, null if absent.</summary>
        public string CallID
        {
            get { return GetHeader("Call-ID"); }
        }

        /// <summary>From, parsed from the header on each read (null if absent); setting it rewrites the header.</summary>
        public SIP_t_From From
        {
            get { string v = GetHeader("From"); return v == null ? null : SIP_t_From.Parse(v); }
            set { SetHeader("From", value?.ToStringValue()); }
        }

        /// <summary>To, parsed from the header on each read (null if absent); setting it rewrites the header.</summary>
        public SIP_t_To To
        {
            get { string v = GetHeader("To"); return v == null ? null : SIP_t_To.Parse(v); }
            set { SetHeader("To", value?.ToStringValue()); }
        }

        /// <summary>CSeq, parsed from the header on each read (null if absent).</summary>
        public SIP_t_CSeq CSeq
        {
            get { string v = GetHeader("CSeq"); return v == null ? null : SIP_t_CSeq.Parse(v); }
        }

        /// <summary>The Via values as written, topmost first.</summary>
        public string[] Via { get { return GetHeaders("Via"); } }

        /// <summary>The address of the first Contact, null if there is none or it is "*".</summary>
        public SIP_t_NameAddress Contact
        {
            get
            {
                string v = GetHeader("Contact");
                if (v == null || v.Trim() == "*") return null;
                return SIP_t_NameAddress.Parse(v.Substring(0, SIP_t_NameAddress.AddressEnd(v, true)));
            }
        }

        /// <summary>Content-Type, null if absent.</summary>
        public string ContentType
        {
            get { return GetHeader("Content-Type"); }
            set { SetHeader("Content-Type", value); }
        }

        /// <summary>Parses a request or a response from a UDP payload (UTF-8). Throws FormatException if malformed.</summary>
        public static SIP_Message Parse(byte[] data)
        {
            // Line breaks before the start line are skipped (RFC 3261 section 7.5).
            int start = 0;
            while (start < data.Length && (data[start] == '\r' || data[start] == '\n')) start++;

            // The header ends at the first empty line, CRLF CRLF or LF LF.
            int headEnd = data.Length, bodyStart = data.Length;
            for (int i = start; i < data.Length - 1; i++)
            {
                if (data[i] == '\n' && data[i + 1] == '\n') { headEnd = i; bodyStart = i + 2; break; }
                if (i < data.Length - 3 && data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') { headEnd = i; bodyStart = i + 4; break; }
            }
            string[] lines = Encoding.UTF8.GetString(data, start, headEnd - start).Replace("\r\n", "\n").Split('\n');

            SIP_Message message;
            string[] first = lines[0].Split(new[] { ' ' }, 3);
            if (first[0].StartsWith("SIP/"))
            {
                if (first.Length < 2) throw new FormatException("Invalid SIP status line: " + lines[0]);
                message = new SIP_Response(int.Parse(first[1]), first.Length > 2 ? first[2] : "");
            }
            else
            {
                if (first.Length != 3 || !first[2].StartsWith("SIP/")) throw new FormatException("Invalid SIP request line: " + lines[0]);
                message = new SIP_Request(first[0], AbsoluteUri.Parse(first[1]));
            }

            foreach (string line in lines.Skip(1))
            {
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && message.headers.Count > 0)
                {
                    // A folded line continues the field above.
                    var last = message.headers[message.headers.Count - 1];
                    message.headers[message.headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon <= 0) throw new FormatException("Invalid SIP header line: " + line);
                message.AddHeader(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }

            // The body is what follows the header, cut to Content-Length when that is shorter.
            int length = data.Length - bodyStart, declared;
            if (int.TryParse(message.GetHeader("Content-Length"), out declared) && declared >= 0 && declared < length) length = declared;
            message.Data = new byte[length];
            Array.Copy(data, bodyStart, message.Data, 0, length);
            return message;
        }

        /// <summary>Parses a request or a response from text. Throws FormatException if malformed.</summary>
        public static SIP_Message Parse(string text)
        {
            return Parse(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>The message as bytes: start line, header fields, Content-Length of Data, empty line, body.</summary>
        public byte[] ToByteData()
        {
            StringBuilder sb = new StringBuilder(StartLine + "\r\n");
            foreach (var h in headers.Where(h => h.Key != "Content-Length"))
                sb.Append(h.Key + ": " + h.Value + "\r\n");
            sb.Append("Content-Length: " + Data.Length + "\r\n\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString()).Concat(Data).ToArray();
        }

        /// <summary>The message as text (ToByteData read as UTF-8).</summary>
        public string ToStringData()
        {
            return Encoding.UTF8.GetString(ToByteData());
        }

        // The full form of a compact name; known names get their usual spelling.
        private static string FullName(string name)
        {
            string full;
            if (compactNames.TryGetValue(name.ToLowerInvariant(), out full)) return full;
            return compactNames.Values.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        }
    }

    /// <summary>A SIP request: method and request URI.</summary>
    public class SIP_Request : SIP_Message
    {
        /// <summary>Makes a request with no header fields and no body.</summary>
        public SIP_Request(string method, AbsoluteUri requestUri)
        {
            Method = method; RequestUri = requestUri;
        }

        /// <summary>The method, "INVITE", "ACK", "BYE", "CANCEL", ...</summary>
        public string Method { get; set; }

        /// <summary>The request URI (a SIP_Uri for sip: and sips:).</summary>
        public AbsoluteUri RequestUri { get; set; }

        /// <summary>"METHOD uri SIP/2.0".</summary>
        protected override string StartLine { get { return Method + " " + RequestUri.Value + " SIP/2.0"; } }
    }

    /// <summary>A SIP response: status code and reason phrase.</summary>
    public class SIP_Response : SIP_Message
    {
        /// <summary>Makes a response with no header fields and no body.</summary>
        public SIP_Response(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode; ReasonPhrase = reasonPhrase;
        }

        /// <summary>The status code, 100-699.</summary>
        public int StatusCode { get; set; }

        /// <summary>The reason phrase, "OK", "Ringing", ...</summary>
        public string ReasonPhrase { get; set; }

        /// <summary>"SIP/2.0 code reason".</summary>
        protected override string StartLine { get { return "SIP/2.0 " + StatusCode + " " + ReasonPhrase; } }
    }

    /// <summary>A name-addr or addr-spec: optional display name and a URI.</summary>
    public class SIP_t_NameAddress
    {
        /// <summary>Makes a name address; displayName may be "" or null.</summary>
        public SIP_t_NameAddress(string displayName, AbsoluteUri uri)
        {
            DisplayName = displayName ?? ""; Uri = uri;
        }

        /// <summary>The display name without quotes, "" if there is none.</summary>
        public string DisplayName { get; set; }

        /// <summary>The URI (a SIP_Uri for sip: and sips:).</summary>
        public AbsoluteUri Uri { get; set; }

        /// <summary>Parses "\"Name\" &lt;uri&gt;", "Name &lt;uri&gt;" or a bare URI. Throws FormatException if malformed.</summary>
        public static SIP_t_NameAddress Parse(string value)
        {
            value = value.Trim();
            int lt = IndexOutsideQuotes(value, '<');
            if (lt < 0) return new SIP_t_NameAddress("", AbsoluteUri.Parse(value));
            int gt = value.IndexOf('>', lt);
            if (gt < 0) throw new FormatException("Invalid name address: " + value);
            string name = value.Substring(0, lt).Trim();
            if (name.Length >= 2 && name.StartsWith("\"") && name.EndsWith("\""))
                name = name.Substring(1, name.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            return new SIP_t_NameAddress(name, AbsoluteUri.Parse(value.Substring(lt + 1, gt - lt - 1)));
        }

        /// <summary>"\"Name\" &lt;uri&gt;", or "&lt;uri&gt;" without a display name.</summary>
        public string ToStringValue()
        {
            string name = string.IsNullOrEmpty(DisplayName) ? "" : "\"" + DisplayName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ";
            return name + "<" + Uri.Value + ">";
        }

        // Where the address ends in a header value: after '>' of a name-addr, else at the first
        // ';' (and ',' when atComma) of a bare URI, whose parameters belong to the header.
        internal static int AddressEnd(string value, bool atComma)
        {
            int lt = IndexOutsideQuotes(value, '<');
            if (lt >= 0) { int gt = value.IndexOf('>', lt); return gt < 0 ? value.Length : gt + 1; }
            int end = value.IndexOfAny(atComma ? new[] { ';', ',' } : new[] { ';' });
            return end < 0 ? value.Length : end;
        }

        private static int IndexOutsideQuotes(string value, char c)
        {
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && quoted) i++;
                else if (value[i] == '"') quoted = !quoted;
                else if (value[i] == c && !quoted) return i;
            }
            return -1;
        }
    }

    /// <summary>The value of a From or To header: an address, its tag and other parameters.</summary>
    public abstract class SIP_t_AddressWithTag
    {
        private string parameters = "";  // ";name=value" parameters other than tag, as written

        /// <summary>The address.</summary>
        public SIP_t_NameAddress Address { get; set; }

        /// <summary>The tag parameter, null if there is none.</summary>
        public string Tag { get; set; }

        /// <summary>Reads the address and the parameters from a header value.</summary>
        protected void ParseValue(string value)
        {
            value = value.Trim();
            int end = SIP_t_NameAddress.AddressEnd(value, false);
            Address = SIP_t_NameAddress.Parse(value.Substring(0, end));
            foreach (string p in value.Substring(end).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
            {
                if (p.StartsWith("tag=", StringComparison.OrdinalIgnoreCase)) Tag = p.Substring(4);
                else if (p.Length > 0) parameters += ";" + p;
            }
        }

        /// <summary>The header value, "\"Name\" &lt;uri&gt;;tag=...".</summary>
        public string ToStringValue()
        {
            return Address.ToStringValue() + (Tag != null ? ";tag=" + Tag : "") + parameters;
        }
    }

    /// <summary>The value of a From header.</summary>
    public class SIP_t_From : SIP_t_AddressWithTag
    {
        /// <summary>Makes a From value; tag may be null.</summary>
        public SIP_t_From(SIP_t_NameAddress address, string tag = null) { Address = address; Tag = tag; }

        /// <summary>Parses a From value. Throws FormatException if malformed.</summary>
        public static SIP_t_From Parse(string value)
        {
            SIP_t_From from = new SIP_t_From(null);
            from.ParseValue(value);
            return from;
        }
    }

    /// <summary>The value of a To header.</summary>
    public class SIP_t_To : SIP_t_AddressWithTag
    {
        /// <summary>Makes a To value; tag may be null.</summary>
        public SIP_t_To(SIP_t_NameAddress address, string tag = null) { Address = address; Tag = tag; }

        /// <summary>Parses a To value. Throws FormatException if malformed.</summary>
        public static SIP_t_To Parse(string value)
        {
            SIP_t_To to = new SIP_t_To(null);
            to.ParseValue(value);
            return to;
        }
    }

    /// <summary>The value of a CSeq header: sequence number and method.</summary>
    public class SIP_t_CSeq
    {
        /// <summary>Makes a CSeq value.</summary>
        public SIP_t_CSeq(int sequenceNumber, string requestMethod)
        {
            SequenceNumber = sequenceNumber; RequestMethod = requestMethod;
        }

        /// <summary>The sequence number.</summary>
        public int SequenceNumber { get; set; }

        /// <summary>The method the sequence number belongs to ("INVITE" also in the responses to an INVITE).</summary>
        public string RequestMethod { get; set; }

        /// <summary>Parses "314159 INVITE". Throws FormatException if malformed.</summary>
        public static SIP_t_CSeq Parse(string value)
        {
            string[] parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new FormatException("Invalid CSeq: " + value);
            return new SIP_t_CSeq(int.Parse(parts[0]), parts[1]);
        }
    }
}
