using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BradaTro.XmlUtils;
using BradaTro.Utilits;
using System.Text.RegularExpressions;

namespace BradaTro.TCP
{
    /// <summary>
    /// Class defines the task running on the server side of the client/server configuration of the PRS
    /// </summary>
    public class AsyncServer : IDisposable
    {
        /// <summary>
        /// Bound to the same address and port as the TCP listener. It stays null until
        /// SetupServerSocket gets that far, and SendBroadcastUDP sends nothing while it is null.
        /// </summary>
        private UdpClient udpBroadcsatSocket;
        //-- When work as service must always exist
        public   bool       IsService { get; set; }
        //--------
        public   IPEndPoint myEndPoint;
        public   IPEndPoint udpEndPoint;
        // Socket listener(s) is/are used for client acceptance
        public   Socket serverSocket;
        // This ManualResetEvent instance is signaled when asychronous send completes
        public   ManualResetEvent sendResetEvt = new ManualResetEvent(true);
        //--------
        private  string     serverIpAdr;
        private  int        port, maxClients;
        private  IPAddress  ip;
        /// <summary>
        /// Each read returns at most this many bytes, so a longer message arrives over several
        /// ReceiveCallback calls and builds up in the connection's rvdMess.
        /// </summary>
        private  int        rcvBufferSize = 4096;
        public   string     setupError    = string.Empty;
        /// <summary>
        /// Received line breaks are swapped for this character plus 'n' or 'r'. The message regex's
        /// '.' does not match "\n", so without the swap a multi-line message would never match. Any
        /// incoming occurrence of this character followed by 'n' or 'r' comes out as a line break
        /// too.
        /// </summary>
        private char char_bs = (char)158; // backslash

        /// <summary>
        /// ASynchronous server setup
        /// </summary>
        /// <param name="serverIpAdr">A String. IP-address of Server machine</param>
        /// <param name="port">An Integer. TCP-listen port</param>
        /// <param name="maxClients">An Integer. Limit of overall clients</param>
        public AsyncServer(string serverIpAdr, int port, int maxClients)
        {
            this.serverIpAdr = serverIpAdr;
            this.port        = port;
            this.maxClients  = maxClients;
        }
        /// <summary>
        /// Create server socket, bind, to server IP endpoint; start listening
        /// </summary>
        public void SetupServerSocket()
        {
            // Local machine always have IPAddress = 127.0.0.1
            string hostName = Dns.GetHostName();

            // The loopback address is used as given. Any other non-empty address must equal one of
            // this host's IPv4 addresses. An empty or null address takes the first IPv4 address
            // found. If nothing matches, myEndPoint stays null.
            if (serverIpAdr == "127.0.0.1")
                myEndPoint = new IPEndPoint(IPAddress.Parse(serverIpAdr), port);
            // Machine with many active NEtwork Interface Cards
            else
                foreach (IPAddress ip in Dns.GetHostEntry(hostName).AddressList)
                    if (!string.IsNullOrEmpty(serverIpAdr))
                    {
                        // 2010-08-19 IPv6 vs IPv4 : disable IPv6
                        if (ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() == serverIpAdr) //Use if machine has static IP or "serverIpAdr" is defined in configuration file.
                        {
                            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                            myEndPoint = new IPEndPoint(IPAddress.Parse(ip.ToString()), port);
                            break;
                        }
                    }
                    else
                    {
                        // 2010-08-19 IPv6 vs IPv4 : disable IPv6
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                            // *SERVER
                            myEndPoint = new IPEndPoint(IPAddress.Parse(ip.ToString()), port);
                            // The chosen address is written back so later use of serverIpAdr sees
                            // the real one.
                            serverIpAdr = ip.ToString();
                            break;
                        }
                    }

            // Checking if local IP has been really found.
            if (myEndPoint == null)
            {
                // setupError is left unchanged on this path and serverSocket stays null. Start
                // then fails and reports through OnException.
                return;
            }

            // Setup server socket
            try
            {
                // The address family comes from the chosen endpoint, which is always IPv4 here.
                serverSocket = new Socket(myEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                serverSocket.Bind(myEndPoint);
                // maxClients is passed as the listen backlog. It bounds connections waiting to be
                // accepted, and nothing here counts the clients already accepted.
                serverSocket.Listen(maxClients);
                // UDP -Broadcast socket setup
                // UDP Writing
                udpEndPoint = new IPEndPoint(myEndPoint.Address, port);
                // TCP and UDP have separate port spaces, so both can bind the same port. If this
                // throws, the TCP listener is already bound and listening but setupError is set.
                udpBroadcsatSocket = new UdpClient(udpEndPoint);
                On_EvtServerNotification(null, "Server Socket created: " + myEndPoint.ToString() + " : " + port.ToString(), null, false);
            }
            catch (Exception exc)
            {
                // Only the message of the first failure is kept.
                setupError = exc.Message;
            }
        }
        /// <summary>
        /// Start TCP/IP listen cycle
        /// </summary>
        public void Start()
        {
            try
            {
                // AcceptCallback posts the next accept itself, so one call keeps the server
                // accepting.
                serverSocket.BeginAccept(new AsyncCallback(AcceptCallback), serverSocket);
            }
            catch (Exception exc)
            {
                OnException(null, exc.Message, SocketError.SocketError);
            }
        }
        /// <summary>
        /// Stop Server
        /// </summary>
        public void Stop() { }
        /// <summary>
        /// Callback that signals that connection has been accepted and requires action
        /// </summary>
        /// <param name="result"></param>
        private void AcceptCallback(IAsyncResult result)
        {
            // accès au listener.
            Socket listener = (Socket)result.AsyncState;
            // Created before the try so the catch handlers always have an object to report. After
            // a failed EndAccept its socket is null.
            ConnectionInfo en = new ConnectionInfo();

            try
            {
                // séparation du client
                en.socket = listener.EndAccept(result);
                // Initialisation de la connexion en instance de classe.
                en.Name = en.socket.Handle.ToString();
                en.rEndPoint = en.socket.RemoteEndPoint;
                en.Buffer = new byte[rcvBufferSize];
                // these connection flag for confirmation algorithm
                en.registrationCountdown      = 8;
                en.connection_confirmed = false;
                en.need_to_confirm = true;
                // 2020-06-20
                en.ready2send = true;
                // preparing handling of incoming messages
                en.rvdMess = new StringBuilder();
                en.content = string.Empty;
                // raising event after client connection has been accepted
                OnClientAccepted(en, null, null, false);

                // Signal the main thread to continue to listen for more clients
                serverSocket.BeginAccept(new AsyncCallback(AcceptCallback), serverSocket);
            }
            catch (SocketException exc1)
            {
                // en may carry a null socket here.
                OnException(en, exc1.Message, exc1.SocketErrorCode);
                // A client that failed during its accept must not stop the server accepting others
                Start();
            }
            catch (Exception exc2)
            {
                // No new accept is posted on this path, so accepting stops until Start is called
                // again.
                OnException(en, exc2.Message, "Global error on Accept");
            }
        }
        /// <summary>
        /// Callback that signals that some data has been recieved and requires action if so
        /// </summary>
        /// <param name="result"></param>
        private void ReceiveCallback(IAsyncResult result)
        {
            int       rvdSz = 0;
            // Placeholder so the catch handlers have an object to report if the cast below fails.
            ConnectionInfo en  = new ConnectionInfo();

            try
            {
                en              = (ConnectionInfo)result.AsyncState;
                rvdSz            = en.socket.EndReceive(result);
                // A read of 0 bytes: the client has closed its end without notice.
                if (rvdSz == 0) { OnClienClosed(en, "Normal. Without notify."); return; }

                // The connection's decoder keeps the bytes of a character split between two reads
                char[] chars = new char[en.decoder.GetCharCount(en.Buffer, 0, rvdSz)];
                if (rvdSz > 0)
                    en.rvdMess.Append(chars, 0, en.decoder.GetChars(en.Buffer, 0, rvdSz, chars, 0)).Replace("\n", char_bs.ToString() + "n").Replace("\r", char_bs.ToString() + "r");

                en.content = en.rvdMess.ToString();
                // Text counts as complete only when it ends exactly with the closing tag. For
                // example, "<message>a</message><mes" dispatches nothing, and "a" is raised only
                // after a later read ends on "</message>".
                int eom_pos = en.content.LastIndexOf("</message>");
                // Message ends witk "</message>". Now it must have been received totally
                if (eom_pos >= 0 && en.rvdMess.Length == eom_pos + "</message>".Length)
                {
                    int messCount = 0;
                    // The lazy match splits several messages that arrived together. Text outside
                    // the tags is never raised and is discarded by the clear below.
                    foreach (Match M in Regex.Matches(en.content, "<message>(.*?)</message>"))
                    {
                        messCount++;
                        On_RecvMess(en,
                           "<message>" + M.Groups[1].Value.Replace(char_bs.ToString() + "n", "\n").Replace(char_bs.ToString() + "r","\r") + "</message>",
                           null, false, SocketError.Success);
                    }
                    // Both buffers are reset only after a complete batch. A partial message stays
                    // for the next read.
                    en.content = string.Empty;
                    en.rvdMess.Clear();
                }

                // Next receive
                en.socket.BeginReceive(en.Buffer, 0, en.Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), en);
            }
            catch (ObjectDisposedException) { if (rvdSz == 0)  OnClienClosed(en, "Normal. Without notify."); else OnClienClosed(en, "Normal. With notify."); }
            catch (SocketException exc1) { OnException(en, exc1.Message, exc1.SocketErrorCode); }
            catch (Exception exc2) { OnException(en, exc2.Message, "Global error on Receive" + "\r\n" + exc2.StackTrace); }
        }
        /// <summary>
        /// Send message broadcast to all/some connected client.
        /// </summary>
        /// <param name="connectionName">Nick name of client. (camera name)</param>
        /// <param name="mess2send">Message to send</param>
        public void Send(string connectionName, string mess2send, bool addTag, bool broadcast, bool printMess)
        {
            // The receiving side only dispatches text wrapped in these tags, so callers sending
            // raw text set addTag.
            if (addTag) mess2send = "<message>" + mess2send + "</message>";
            // A server on the loopback address serves the local user list instead of the network
            // one.
            var regUserList = myEndPoint.Address.ToString() == "127.0.0.1" ?
                              RegUserList.localRegisteredUserList : RegUserList.registeredUserList;

            // With broadcast every registered user gets the message. Otherwise only the first
            // whose connection name matches does, and a name that matches nothing is not reported.
            foreach (RegisteredUser regUser in regUserList)
            { 
                // If Broadcast required its sent to all, even same named connections
                    if (broadcast)
                    {
                        SendToClient(regUser.Connection, mess2send);
                        if (printMess) ConsOut.SendOut("\n-----> SENT TO CLIENT Nr. " + regUser.Connection.Name + " message:\n" + mess2send + "\n", IsService);
                    }
                // Send to individual connection only
                    else
                    { 
                    // Conection searched by its name finding message Nr.
                        if (regUser.Connection.Name == connectionName)
                        {
                            // Sending
                            SendToClient(regUser.Connection, mess2send);
                            // Debug reporting
                            if (printMess) ConsOut.SendOut("\n-----> SENT TO CLIENT Nr. " + regUser.Connection.Name + " message:\n" + mess2send + "\n", IsService);
                            // Unless broadcast was required loop ends.
                            if (!broadcast) break;
                        }
                    }
            }
        }
        /// <summary>
        /// Start async sending a message to individual conection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="mess2send"></param>
        public void SendToClient(ConnectionInfo  connection, string mess2send)
        {
            // Conversion
            byte[] byteMessage = Encoding.UTF8.GetBytes(mess2send);
            try
            {
                // Every send blocks the caller for 5 ms. A broadcast to 40 users therefore takes
                // at least 200 ms.
                Thread.Sleep(5);
                connection.bytesToSend = byteMessage.Length;
                // Cleared here and set again in SendCallback. This method itself does not wait on
                // it.
                connection.ready2send = false;
                connection.socket.BeginSend(byteMessage, 0, byteMessage.Length, SocketFlags.None, new AsyncCallback(SendCallback), connection);
            }
            catch (SocketException exc) { OnException(connection, exc.Message, exc.SocketErrorCode); } 
            catch (Exception exc)       { OnException(connection, exc.Message, SocketError.SocketError); }
        }
        /// <summary>
        /// Completes async sending and marks the connection ready to send again
        /// </summary>
        /// <param name="result"></param>
        public void SendCallback(IAsyncResult result)
        {
            ConnectionInfo en = (ConnectionInfo)result.AsyncState;
            int sentSz = 0;
            try
            {
                // Transmitted?
                sentSz = en.socket.EndSend(result);
                // Stays false if EndSend throws.
                en.ready2send = true;
            }
            catch (SocketException exc) { OnException(en, exc.Message, exc.SocketErrorCode); }
            catch (Exception exc)       { OnException(en, exc.Message, SocketError.SocketError); }
        }
        //------------------------- TCP \\---------------
        //------------------------- UDP //---------------
        public void SendBroadcastUDP(string mess2send)
        {
            try
            {
                // The destination port is fixed and does not follow the server's own port. The
                // limited broadcast address does not cross routers.
                IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Broadcast, 60006);
                byte[] byteMessage = Encoding.UTF8.GetBytes(mess2send);

                if (udpBroadcsatSocket != null)
                {
                    // UdpClient is not thread safe
                    udpBroadcsatSocket.EnableBroadcast = true;
                }
                udpBroadcsatSocket?.Send(byteMessage, byteMessage.Length, iPEndPoint);
            }
            catch (Exception exc)
            {
                // Failures are written to the log only. No event is raised.
                Log.LogUtils.WriteErrLog(exc, exc.Message, true, "socketError.txt");
            }
        }
        //------------------------- UDP \---------------
        // Closing
        public void Close()
        {
            Dispose();
        }

        // Events definition
        public event ServerNotificationHandler EvtServerNotification;
        protected virtual void On_EvtServerNotification(ConnectionInfo  connection, string mess, string errorMess, bool error)
        {
            if (EvtServerNotification != null)  EvtServerNotification(connection, mess, errorMess, error);
        }
        public event ServerClientAcceptedHandler ClientAcceptedEvent;
        public void OnClientAccepted(ConnectionInfo nConnection, string mess, string errorMess, bool error)
        {
            // raising event
            if (ClientAcceptedEvent != null) ClientAcceptedEvent(nConnection, mess, errorMess, error);
            // preparing to receive messages from all connected clients
            try { nConnection.socket.BeginReceive(nConnection.Buffer, 0, nConnection.Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), nConnection); }
            catch (SocketException exc) { OnException(nConnection, exc.Message, exc.SocketErrorCode); }
            catch (Exception exc)       { OnException(nConnection, exc.Message, SocketError.SocketError); }
        }
        public event ServerConnectiontAcceptedHandler ConnectionAcceptedEvent;
        public void OnConnectionAccepted(ConnectionInfo nConnection, string mess, string errorMess, bool error)
        {
            // raising event
            if (ConnectionAcceptedEvent != null) ConnectionAcceptedEvent(nConnection, mess, errorMess, error);
            // preparing to recieve messages from all connected clients
            try { nConnection.socket.BeginReceive(nConnection.Buffer, 0, nConnection.Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), nConnection); }
            catch (SocketException exc) { OnException(nConnection, exc.Message, exc.SocketErrorCode); }
            catch (Exception exc) { OnException(nConnection, exc.Message, SocketError.SocketError); }
        }
        public event ServerConnectioClosedHandler ClientClosedEvt;
        public void OnClienClosed(ConnectionInfo connection, string cause)
        {
            if (ClientClosedEvt != null) { ClientClosedEvt(connection, cause); }
        }
        public event ServerMessReceivedHandler RvdMessEvent;
        public virtual void On_RecvMess(ConnectionInfo connection, string rvdMess, string errorMess, bool error, SocketError errCode)
        {
            if (RvdMessEvent != null) RvdMessEvent(connection, rvdMess, errorMess, error);
        }
        public event ServerExceptionHandler ExceptionEvent;
        public void OnException(ConnectionInfo connection, string errorMess, object errCode)
        {
            if (ExceptionEvent != null) ExceptionEvent(connection, errorMess, errCode);
        }
        /// <summary>
        /// Closes every connection in registeredUserList, then empties it. Closing serverSocket
        /// makes the pending accept complete, and EndAccept then throws in AcceptCallback.
        /// </summary>
        public void Dispose()
        {
            // Close all registered users connection sockets
            if (RegUserList.registeredUserList != null)
            {
                // The count is read once before the loop, so it assumes the list does not shrink
                // while connections close.
                for (int i = RegUserList.registeredUserList.Count, j = 0; j < i; j++)
                {
                    if (RegUserList.registeredUserList[j].Connection != null)
                    {
                        RegUserList.registeredUserList[j].Connection.Close();
                    }
                }
                RegUserList.registeredUserList.Clear();
            }
            // Close server socket
            if (serverSocket != null)
            {
                serverSocket.Close();
            }
            // Keeps the finalizer from running Dispose a second time.
            GC.SuppressFinalize(this);
        }
        ~AsyncServer()
        {
            Dispose();
        }
    }
}
