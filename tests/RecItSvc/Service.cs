using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using SIP_Recorder;
using Xunit;

namespace Tests.RecItSvc {
    /// <summary>
    /// The service started as the README starts it, `mono RecItSvc.exe -console` in its folder (here
    /// a copy of the build with the shipped settings.xml and records database), inside the tests'
    /// network namespace; its console is this object's standard input and output.
    /// </summary>
    sealed class Service : IDisposable {
        public const int Port = 15500;
        public readonly string dir = TestSupport.NewFolder();
        public Process process;
        readonly StringBuilder output = new StringBuilder();

        public Service(Action<RecSettings> change = null) {
            string from = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
                string name = file.Substring(from.Length);
                if (name.StartsWith("Tests.") || name.StartsWith("xunit.")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
                File.Copy(file, Path.Combine(dir, name));
            }
            if (change != null) {
                RecSettings settings = Settings;
                change(settings);
                using (var cfg = new CfgManager(SettingsFile)) cfg.SerializeSettings(settings, SettingsFile);
            }
        }

        public string SettingsFile => Path.Combine(dir, "settings.xml");

        public RecSettings Settings {
            get {
                using (var cfg = new CfgManager(SettingsFile)) {
                    cfg.DeserializeSettings();
                    return cfg.settings;
                }
            }
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Starts the program (mono, or mono-service for the service mode) and waits for its console.</summary>
        public Service Start(string program = "mono", string args = "RecItSvc.exe -console", string ready = "Debug Log Level", params (string, string)[] env) {
            var psi = new ProcessStartInfo(program, args) {
                WorkingDirectory = dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            process = Process.Start(psi);
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (ready != null) WaitFor(ready, 0, 20000);
            return this;
        }

        public int Mark => Output.Length;

        /// <summary>Waits until the output after mark holds text; returns that part of the output.</summary>
        public string WaitFor(string text, int mark = 0, int ms = 5000) {
            var sw = Stopwatch.StartNew();
            while (!Output.Substring(mark).Contains(text) && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            string after = Output.Substring(mark);
            Assert.True(after.Contains(text), "no \"" + text + "\" in:\n" + after);
            return after;
        }

        /// <summary>Types a command line; waits for the console's prompt that follows it.</summary>
        public string Command(string line, string answer = "->") {
            int mark = Mark;
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            return WaitFor(answer, mark);
        }

        public int Exit(int ms = 15000) {
            process.StandardInput.WriteLine("exit");
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(ms), "still running:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose() {
            if (process != null && !process.HasExited) {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// A client of the service on 127.0.0.1: sends &lt;message&gt; frames and keeps those it gets.
    /// </summary>
    sealed class Client : IDisposable {
        readonly TcpClient tcp = new TcpClient();
        readonly List<XmlDocument> frames = new List<XmlDocument>();
        public volatile bool closed;

        public Client() {
            // The service may still be starting.
            for (int i = 0; ; i++) {
                try { tcp.Connect("127.0.0.1", Service.Port); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(50); }
            }
            new Thread(Read) { IsBackground = true }.Start();
        }

        void Read() {
            var buffer = new byte[65536];
            string text = "";
            try {
                int n;
                while ((n = tcp.GetStream().Read(buffer, 0, buffer.Length)) > 0) {
                    text += Encoding.UTF8.GetString(buffer, 0, n);
                    int end;
                    while ((end = text.IndexOf("</message>")) >= 0) {
                        var doc = new XmlDocument();
                        doc.LoadXml(text.Substring(text.IndexOf("<message>"), end + 10 - text.IndexOf("<message>")));
                        text = text.Substring(end + 10);
                        lock (frames) frames.Add(doc);
                    }
                }
            } catch (IOException) {
            } catch (ObjectDisposedException) {
            }
            closed = true;
        }

        public void Send(params (string tag, string value)[] elements) =>
            SendRaw(string.Concat(elements.Select(e => "<" + e.tag + ">" + e.value + "</" + e.tag + ">")));

        public int LocalPort => ((System.Net.IPEndPoint)tcp.Client.LocalEndPoint).Port;

        public void SendRaw(string elements) {
            byte[] bytes = Encoding.UTF8.GetBytes("<message>" + elements + "</message>");
            tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public List<XmlDocument> All(string tag) {
            lock (frames) return frames.Where(f => f.DocumentElement[tag] != null).ToList();
        }

        /// <summary>Waits for the count-th frame that has an element tag, and returns it.</summary>
        public XmlDocument Next(string tag, int count = 1, int ms = 5000) {
            var sw = Stopwatch.StartNew();
            while (All(tag).Count < count && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            var list = All(tag);
            lock (frames) Assert.True(list.Count >= count, "no " + tag + " in: " + string.Join("\n", frames.Select(f => f.OuterXml)));
            return list[count - 1];
        }

        public void WaitClosed(int ms = 5000) {
            var sw = Stopwatch.StartNew();
            while (!closed && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            Assert.True(closed, "the service kept the connection open");
        }

        /// <summary>Answers PLSLOGIN: the check is the MD5 of the negated check number.</summary>
        public void Login(string loginValue) {
            string check = Next("PLSLOGIN")["message"]["Check"].InnerText;
            string answer;
            using (MD5 md5 = MD5.Create())
                answer = string.Concat(md5.ComputeHash(Encoding.ASCII.GetBytes("-" + check)).Select(b => b.ToString("x2")));
            Send(("LOGIN", "LOGIN"), ("Check", answer), ("LOGINVALUE", loginValue), ("ClientType", "RecIt Application"));
        }

        public void Dispose() => tcp.Close();
    }

    /// <summary>
    /// A SIP call on the loopback interface, as the recorder captures it: the caller's phone
    /// (101) on 127.0.0.1:5062, the PBX on 127.0.0.1:5060, the media on rtp and rtp + 2.
    /// </summary>
    sealed class SipCall : IDisposable {
        readonly UdpClient phone = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 5062));
        readonly UdpClient pbx = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 5060));
        readonly string id = Guid.NewGuid().ToString("N") + "@127.0.0.1";
        const string From = "\"Alice\" <sip:101@127.0.0.1>;tag=a1", To = "<sip:201@127.0.0.1>;tag=b1";
        readonly int rtp;

        public SipCall(int rtp) { this.rtp = rtp; }

        static void Send(UdpClient from, int to, string text) {
            byte[] bytes = Encoding.ASCII.GetBytes(text.Replace("\n", "\r\n"));
            from.Send(bytes, bytes.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, to));
        }

        void Sip(UdpClient from, int to, string first, string cseq, int media = 0) {
            string sdp = media == 0 ? "" : $"v=0\no=- 1 1 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\nm=audio {media} RTP/AVP 0\n";
            Send(from, to, $"{first}\nVia: SIP/2.0/UDP 127.0.0.1:5062;branch=z9hG4bK{cseq.GetHashCode():x}\nFrom: {From}\n" +
                $"To: {(first.StartsWith("INVITE") ? "<sip:201@127.0.0.1>" : To)}\nCall-ID: {id}\nCSeq: {cseq}\n" +
                (sdp.Length > 0 ? "Content-Type: application/sdp\n" : "") + $"Content-Length: {sdp.Replace("\n", "\r\n").Length}\n\n{sdp}");
        }

        public void Connect() {
            Sip(phone, 5060, "INVITE sip:201@127.0.0.1 SIP/2.0", "1 INVITE", rtp);
            Sip(pbx, 5062, "SIP/2.0 180 Ringing", "1 INVITE");
            Sip(pbx, 5062, "SIP/2.0 200 OK", "1 INVITE", rtp + 2);
            Sip(phone, 5060, "ACK sip:201@127.0.0.1 SIP/2.0", "1 ACK");
        }

        /// <summary>count PCMU packets each way, the phone's payload bytes 0x80, the far end's 0xFF.</summary>
        public void Talk(int count) {
            using (var a = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, rtp)))
            using (var b = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, rtp + 2)))
                for (int i = 0; i < count; i++) {
                    foreach (var (from, to, value) in new[] { (a, rtp + 2, (byte)0x80), (b, rtp, (byte)0xFF) }) {
                        byte[] p = new byte[12 + 160];
                        p[0] = 0x80; p[2] = (byte)(i >> 8); p[3] = (byte)i;
                        p[4] = (byte)(i * 160 >> 24); p[5] = (byte)(i * 160 >> 16); p[6] = (byte)(i * 160 >> 8); p[7] = (byte)(i * 160);
                        p[11] = value;
                        for (int j = 12; j < p.Length; j++) p[j] = value;
                        from.Send(p, p.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, to));
                    }
                    Thread.Sleep(2);
                }
        }

        public void Hangup() => Sip(phone, 5060, "BYE sip:201@127.0.0.1 SIP/2.0", "2 BYE");

        public void Dispose() {
            phone.Close();
            pbx.Close();
        }
    }

    /// <summary>An SMTP server on 127.0.0.1 that takes one mail and keeps its text.</summary>
    sealed class SmtpSink : IDisposable {
        readonly TcpListener listener;
        public volatile string Mail;

        public SmtpSink(int port) {
            listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve() {
            try {
                using (var client = listener.AcceptTcpClient()) {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 sink");
                    string line, data = null;
                    while ((line = reader.ReadLine()) != null) {
                        if (data != null) {
                            if (line != ".") { data += line + "\n"; continue; }
                            Mail = data;
                            data = null;
                            writer.WriteLine("250 queued");
                        } else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase)) {
                            data = "";
                            writer.WriteLine("354 go on");
                        } else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) {
                            writer.WriteLine("221 bye");
                            break;
                        } else writer.WriteLine("250 ok");
                    }
                }
            } catch (Exception) {
            }
        }

        public void Dispose() => listener.Stop();
    }
}
