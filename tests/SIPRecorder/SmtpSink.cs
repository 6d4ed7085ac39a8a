using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests.SIPRecorder {
    /// <summary>An SMTP server on 127.0.0.1 that takes every mail (no AUTH offered) and keeps its envelope and text.</summary>
    sealed class SmtpSink : IDisposable {
        /// <summary>
        /// A fixed port, so only one sink can listen at a time.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 1234);
        public readonly ConcurrentQueue<string> mails = new ConcurrentQueue<string>();

        public SmtpSink() {
            listener.Start();
            new Thread(() => {
                // Stop in Dispose makes AcceptTcpClient throw, which ends this thread. An error
                // inside a session ends it too.
                try { while (true) using (var c = listener.AcceptTcpClient()) Session(c.GetStream()); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        void Session(NetworkStream s) {
            var r = new StreamReader(s, Encoding.ASCII);
            var w = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            var mail = new StringBuilder();
            w.WriteLine("220 sink");
            for (string line; (line = r.ReadLine()) != null;) {
                // Verbs are matched case-insensitively. Anything else, EHLO included, is answered
                // 250.
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "QUIT") { w.WriteLine("221 bye"); return; }
                if (verb == "DATA") {
                    w.WriteLine("354 go on");
                    // Body lines are kept as they arrive, up to the lone "." line. A mail holds
                    // its MAIL and RCPT lines, then the body.
                    for (string l; (l = r.ReadLine()) != null && l != ".";) mail.AppendLine(l);
                    mails.Enqueue(mail.ToString());
                    mail.Clear();
                } else if (verb == "MAIL" || verb == "RCPT") mail.AppendLine(line);
                w.WriteLine("250 ok");
            }
        }

        public void Dispose() => listener.Stop();
    }
}
