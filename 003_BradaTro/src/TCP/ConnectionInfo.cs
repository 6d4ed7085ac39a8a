using System;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;

namespace BradaTro.TCP
{
    /// <summary>
    /// Per-connection state on the server. One instance per accepted socket is passed as the async
    /// state of every receive and send on it.
    /// </summary>
    public class ConnectionInfo
    {
        public Socket socket;
        public string protocol;
        public byte[] Buffer;
        public string Name;
        public string ip_adr;
        public int portNr;
        public bool ready2send { get; set; }
        public void Close()
        {
            if (socket != null)
            {
                // Shutdown throws when the peer has gone already (Linux: not connected); the socket is closed all the same.
                try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
                socket.Close();
            }

        }
        public EndPoint rEndPoint;
        public System.Text.StringBuilder rvdMess;
        /// <summary>
        /// One decoder per connection, so a character split across reads of one client never mixes
        /// with another client's bytes.
        /// </summary>
        public Decoder decoder = Encoding.UTF8.GetDecoder();
        public string content;
        public long dbId = -1;
        public int isAliveCiuntdown;
        public bool isAlive;
        // Login-logout confirmation
        // Control fraction for HexDump network issue
        public bool connection_confirmed = false;
        /// <summary>
        /// AcceptCallback sets the same value explicitly.
        /// </summary>
        public int registrationCountdown = 8;
        public bool need_to_confirm = false;
        // end of confirmation data
        public nint socket_handle;
        public string som;
        public string eom;

        /// <summary>
        /// Set to the byte count of the send in progress.
        /// </summary>
        public int bytesToSend = 0;
    }
}
