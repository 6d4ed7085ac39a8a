// Stand-in for the PBX whose telnet service the MNT mirror (006 MNTasMirror) logs in to. A real
// PBX is not reachable here. This one listens on TCP (127.0.0.1 by default), offers the telnet
// option "suppress go-ahead", greets with two banner lines, and then holds a session: "login"
// asks for the password, a wrong password answers "Login failed" and ends the session, "LANMON"
// followed by a mode (1 off, 2 RTP-TAP) switches the LAN monitor mode, "logout" ends the session,
// and any other line is answered "Rejected". The mode last set is kept in LanMonMode.
// Start: mono PbxTelnet.exe <port> <password> [ip]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PbxTelnet {
    public class PbxStandIn : IDisposable {
        const byte IAC = 255, WILL = 251, SGA = 3;
        readonly TcpListener listener;
        readonly string password;
        public string LanMonMode { get; private set; } = "1";
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public PbxStandIn(IPAddress ip, int port, string password) {
            listener = new TcpListener(ip, port);
            this.password = password;
        }

        public void Start() {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve() {
            while (true) {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                try { using (client) Session(client.GetStream()); } catch (IOException) { }
            }
        }

        void Session(NetworkStream s) {
            s.Write(new byte[] { IAC, WILL, SGA }, 0, 3);
            Send(s, "PBX telnet service");
            Thread.Sleep(300);
            Send(s, "Type login to start a session");
            bool loggedIn = false;
            string line, last = null;
            while ((line = ReadLine(s)) != null) {
                if (last == "login") {
                    loggedIn = line == password;
                    Send(s, loggedIn ? "Login OK" : "Login failed");
                    if (!loggedIn) return;
                } else if (last == "LANMON" && loggedIn && (line == "1" || line == "2")) {
                    LanMonMode = line;
                    Send(s, "LANMON mode " + line + (line == "2" ? " (RTP-TAP)" : " (off)") + " set");
                } else if (line == "login") {
                    Send(s, "Password:");
                } else if (line == "LANMON" && loggedIn) {
                    Send(s, "LANMON mode now " + LanMonMode + ". Select 1 (off) or 2 (RTP-TAP):");
                } else if (line == "logout") {
                    Send(s, "Logged out");
                    return;
                } else {
                    Send(s, "Rejected: " + line);
                }
                last = line;
            }
        }

        static void Send(NetworkStream s, string text) {
            byte[] b = Encoding.ASCII.GetBytes(text + "\r\n");
            s.Write(b, 0, b.Length);
        }

        // One line of text; telnet commands (IAC verb option) from the client are skipped.
        static string ReadLine(NetworkStream s) {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) != -1) {
                if (b == IAC) { s.ReadByte(); s.ReadByte(); continue; }
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return null;
        }

        public void Dispose() { listener.Stop(); }

        static void Main(string[] args) {
            var pbx = new PbxStandIn(IPAddress.Parse(args.Length > 2 ? args[2] : "127.0.0.1"), int.Parse(args[0]), args[1]);
            pbx.Start();
            Console.WriteLine("PBX telnet stand-in on port " + pbx.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
