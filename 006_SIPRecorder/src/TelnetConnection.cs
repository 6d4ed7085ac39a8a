using System;
using System.Net.Sockets;
using System.Text;

namespace SIP_Recorder
{
    /// <summary>
    /// Простое telnet-соединение с АТС: подключение с тайм-аутом, согласование опций (IAC) и обмен строками
    /// </summary>
    internal class TelnetConnection : IDisposable
    {
        private TcpClient tcpSocket;
        private string host;
        private int port;
        private int timeOutMs;

        public TelnetConnection(string host, int port, int timeOutMs)
        {
            this.host = host;
            this.port = port;
            this.timeOutMs = timeOutMs;
        }

        /// <summary>
        /// Открывает TCP-соединение; false, если АТС не ответила за тайм-аут
        /// </summary>
        public bool TelnetConnect()
        {
            tcpSocket = new TcpClient();
            IAsyncResult ar = tcpSocket.BeginConnect(host, port, null, null);
            // WaitOne returning false means the timeout passed. Connected being false means the
            // attempt finished but failed.
            if (!ar.AsyncWaitHandle.WaitOne(timeOutMs) || !tcpSocket.Connected) return false;
            // Completes the asynchronous connect.
            tcpSocket.EndConnect(ar);
            return true;
        }

        public void WriteLine(string cmd)
        {
            if (!tcpSocket.Connected) return;
            // Encoding.ASCII turns each non-ASCII character into '?'.
            byte[] buf = Encoding.ASCII.GetBytes(cmd + "\r\n");
            tcpSocket.GetStream().Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Читает всё, что пришло за тайм-аут, отвечая на запросы опций
        /// </summary>
        public string Read()
        {
            if (!tcpSocket.Connected) return null;
            StringBuilder sb = new StringBuilder();
            // A tenth of the timeout comes first (100 ms out of 1000) so the answer can start
            // arriving.
            System.Threading.Thread.Sleep(timeOutMs / 10);
            DateTime end = DateTime.Now.AddMilliseconds(timeOutMs);
            // && binds before ||. The loop waits until the deadline only while nothing has
            // arrived, and keeps reading past it while bytes are still available. If nothing
            // arrives by the deadline, the result is "".
            while (DateTime.Now < end && sb.Length == 0 || tcpSocket.Available > 0)
            {
                if (tcpSocket.Available > 0) ParseTelnet(sb);
                else System.Threading.Thread.Sleep(10);
            }
            return sb.ToString();
        }

        private void ParseTelnet(StringBuilder sb)
        {
            NetworkStream stream = tcpSocket.GetStream();
            while (tcpSocket.Available > 0)
            {
                int input = stream.ReadByte();
                if (input != (int)Verbs.IAC)
                {
                    sb.Append((char)input);
                    continue;
                }
                int verb = stream.ReadByte();
                // IAC IAC stands for one data byte of 255.
                if (verb == (int)Verbs.IAC)
                {
                    sb.Append((char)verb);
                    continue;
                }
                // Two-byte commands other than option negotiation are dropped.
                if (verb != (int)Verbs.DO && verb != (int)Verbs.DONT && verb != (int)Verbs.WILL && verb != (int)Verbs.WONT) continue;
                // Принимается только подавление go-ahead, от остальных опций отказываемся
                int option = stream.ReadByte();
                bool sga = option == (int)Options.SGA;
                byte answer;
                // DONT and WONT are acknowledged with WONT and DONT.
                if (verb == (int)Verbs.DO) answer = (byte)(sga ? Verbs.WILL : Verbs.WONT);
                else if (verb == (int)Verbs.WILL) answer = (byte)(sga ? Verbs.DO : Verbs.DONT);
                else answer = (byte)(verb == (int)Verbs.DONT ? Verbs.WONT : Verbs.DONT);
                stream.Write(new byte[] { (byte)Verbs.IAC, answer, (byte)option }, 0, 3);
            }
        }

        public void Dispose()
        {
            if (tcpSocket != null) tcpSocket.Close();
        }
    }
}
