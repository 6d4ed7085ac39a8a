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
using Tests.SIPRecorder;
using Xunit;

namespace Tests.RecItSvc {
    /// <summary>
    /// The service started as the README starts it, `mono RecItSvc.exe -console` in its folder (here
    /// a copy of the build with the shipped settings.xml and records database), inside the tests'
    /// network namespace; its console is this object's standard input and output.
    /// </summary>
    sealed class Service : IDisposable {
        public const int Port = 12002;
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
                // records_path's default is beside the program: the copy's, not this process's.
                settings.records_path = Path.Combine(dir, "Records", "records.db");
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
        readonly Loopback net = new Loopback();
        readonly string id = Guid.NewGuid().ToString("N") + "@127.0.0.1";
        const string From = "\"Alice\" <sip:101@127.0.0.1>;tag=a1", To = "<sip:201@127.0.0.1>";
        readonly int rtp;

        public SipCall(int rtp) { this.rtp = rtp; }

        public void Connect() {
            net.Send(5062, 5060, Loopback.Sip("INVITE sip:201@127.0.0.1 SIP/2.0", id, From, To, "1 INVITE", Loopback.Sdp(rtp)));
            net.Send(5060, 5062, Loopback.Sip("SIP/2.0 200 OK", id, From, To + ";tag=b1", "1 INVITE", Loopback.Sdp(rtp + 2)));
            net.Send(5062, 5060, Loopback.Sip("ACK sip:201@127.0.0.1 SIP/2.0", id, From, To + ";tag=b1", "1 ACK"));
        }

        /// <summary>count PCMU packets each way: the phone's bytes 0x80, the far end's 0xFF.</summary>
        public void Talk(int count) {
            net.SendRtp(rtp, rtp + 2, 0, 0x80, count, 7);
            net.SendRtp(rtp + 2, rtp, 0, 0xFF, count, 8);
        }

        public void Hangup() => net.Send(5062, 5060, Loopback.Sip("BYE sip:201@127.0.0.1 SIP/2.0", id, From, To + ";tag=b1", "2 BYE"));

        public void Dispose() => net.Dispose();
    }
}
