using System;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BradaTro.TCP
{
    /// <summary>
    /// Class defines the task running on the client side of the client/server configuration of the PRS
    /// </summary>
    public class BralerioAppsSyncClient : IDisposable
    {
        /// <summary>
        /// Used when the constructor receives null.
        /// </summary>
        private   string serverIpAdr = "127.0.0.1";
        private   int    port;
        /// <summary>
        /// Static, so every client instance shares it and each SetupClient overwrites it.
        /// </summary>
        public    static string host;
        private StringBuilder rvdMess = new StringBuilder();
        /// <summary>
        /// One decoder per client keeps the bytes of a character split across two reads. It must
        /// not be shared with another stream.
        /// </summary>
        private Decoder decoder = Encoding.UTF8.GetDecoder();
        private   byte[] rcvBuffer;
        /// <summary>
        /// Must be set before SetupClient. Later changes resize neither the array nor the socket
        /// buffer.
        /// </summary>
        public  int rcvBufferSize = 32768;
        public    IPEndPoint myEndPoint;
        public    Socket socket;
        public   int SocketID;
        //Control characters
        private char char_bs = (char)158;        // backslash
        private string som = "<message>";
        private string eom = "</message>";

        /// <summary>
        /// Milliseconds from the start of the last ReceiveCallback until the next receive was
        /// posted.
        /// </summary>
        public double receiveTtime = 0;

        /// <summary>
        /// Async Client setup
        /// </summary>
        /// <param name="serverIpAdr">A String. IP-address of Server machine</param>
        /// <param name="port">An Integer. TCP-listen port</param>
        public BralerioAppsSyncClient(string serverIpAdr, int port)
        {
            if (serverIpAdr != null) this.serverIpAdr = serverIpAdr;
            this.port = port;
        }
        /// <summary>
        /// Prepare client socket
        /// </summary>
        public void SetupClient()
        {
            host = Dns.GetHostName();

            // Only the first IPv4 address is taken. The socket is never bound to it; finding it
            // only decides whether a socket is created.
            foreach (IPAddress ip in Dns.GetHostEntry(host).AddressList)
                // 2010-08-19 IPv6 vs IPv4 : disable IPv6
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                    myEndPoint = new IPEndPoint(IPAddress.Parse(ip.ToString()), port);
                    break;
                }
            // Checking if local IP has been really found.
            if (myEndPoint == null) return;

            // Create client socket
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            rcvBuffer = new byte[rcvBufferSize];
            // The OS receive buffer is set to the same size as the array read into.
            socket.ReceiveBufferSize = rcvBufferSize;

        }
        /// <summary>
        /// Connecting to the server socket
        /// </summary>
        /// <param name="ipAdr">IP-address of the Server to connect to</param>
        /// <param name="port">Port-number the Server listens for incomming connections</param>
        /// <returns>Wheather connection successfully accepted by Server</returns>
        public bool Connect(string ipAdr, int port)
        {
            if (ipAdr == null) ipAdr = "127.0.0.1";

            try
            {
                // Connect to the server socket
                // Using timeout. Becaouse connect is a blocking method and
                // calling without timeout could result infinite waiting
                IAsyncResult result = socket.BeginConnect(IPAddress.Parse(ipAdr), port, null, null);
                // Waits at most 1500 ms. A timeout is reported as AddressNotAvailable with a null
                // message.
                bool success = result.AsyncWaitHandle.WaitOne(1500, true);
                if (success)
                { // Raiseing even
                    socket.EndConnect(result); // a refused connection signals the handle too; EndConnect throws it
                    OnServerActionEvt(socket.Handle.ToInt32(), "Connected");
                    // Continue Asynchronous reading when conected
                    socket?.BeginReceive(rcvBuffer, 0, rcvBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), socket);
                    return true;
                }
                else
                {	// Raiseing even
                    OnException(socket, null, SocketError.AddressNotAvailable);
                    return false;
                }
            }
            catch (SocketException exc) { OnException(socket, exc.Message, exc.SocketErrorCode); return false; }
            catch (Exception exc)       { OnException(socket, exc.Message, SocketError.SocketError); return false; }
        }
        /// <summary>
        /// Closing client socket connection
        /// </summary>
        public void Disconnect()
        {
            // Try to notify Server uf needed beofre connection was closed

            if ((socket != null) && (socket.Connected))
            {
                // Sent only while connected. The socket itself is closed by Dispose.
                Send("CLIENTCLOSED", true, true);
            }
        }
        public void xmlSend(XmlDocument mess2send)
        {
            try
            {
                // Sent without adding tags. The server dispatches only text that contains
                // "<message>" and ends with "</message>", so the document must supply them itself.
                Send(mess2send.OuterXml, false, true);
            }
            catch (SocketException exc) { OnException(socket, exc.Message, exc.SocketErrorCode); }
            catch (Exception exc) { OnException(socket, exc.Message, SocketError.SocketError); }
        }
        /// <summary>
        /// Send message to the server.
        /// </summary>
        /// <param name="mess2send">Stringe. Message to be sent</param>
        public void Send(string mess2send, bool addTag, bool printMess)
        {
            if (addTag) mess2send = "<message>" + mess2send + "</message>";
            // Conversion
            byte[] byteMessage = Encoding.UTF8.GetBytes(mess2send);

            try
            {
                // Asynchronous send
                socket.BeginSend(byteMessage, 0, byteMessage.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
                // Printed when the send is started, before it is known whether it completes.
                if (printMess) Console.WriteLine("\n-----> SENT message to Server:\n " + mess2send + "\n");
            }
            catch (SocketException exc) { OnException(socket, exc.Message, exc.SocketErrorCode); }
            catch (Exception exc) { OnException(socket, exc.Message, SocketError.SocketError); }
        }
        /// <summary>
        /// Method-Callback fired at Asynchronous message-send completion
        /// </summary>
        /// <param name="result">%Socket Asynchronous Send-operation result</param>
        public void SendCallback(IAsyncResult result)
        {
            // Convert the result
            Socket socket = (Socket)result.AsyncState;

            try
            {
                // Complete sending data to the remote device.
                int bytesSent = socket.EndSend(result);
            }
            catch (SocketException exc) { OnException(socket, exc.Message, exc.SocketErrorCode); }
            catch (Exception exc) { OnException(socket, exc.Message, SocketError.SocketError); }

        }
        /// <summary>
        /// Method-Callback fired at Asynchronous message receive completion
        /// </summary>
        /// <param name="res">%Socket Asynchronous Send-Reseive result</param>
        public void ReceiveCallback(IAsyncResult result)
        {
            DateTime startTime = DateTime.Now;
            // Read data from the remote device.
            int read = 0;
            // Convert the result
            Socket socket = (Socket)result.AsyncState;
            // try to receive message
            try
            {
                read = socket.EndReceive(result);
                if (read != 0)
                {
                    String rvdMessFragment = "";
                    // The decoder keeps the bytes of a character split between two reads
                    char[] chars = new char[decoder.GetCharCount(rcvBuffer, 0, read)];
                    rvdMessFragment = new string(chars, 0, decoder.GetChars(rcvBuffer, 0, read, chars, 0));
                    // A declaration is stripped only when a fragment starts with it. For example,
                    // "<?xml version=\"1.0\"?><message>" becomes "<message>".
                    if (rvdMessFragment.StartsWith("<?xml version"))
                    {
                        int l = rvdMessFragment.IndexOf("?>");
                        rvdMessFragment = rvdMessFragment.Remove(0, l + 2);
                    }

                    rvdMess.Append(rvdMessFragment);
                    // Check if received rvdMess is complete message otherwise go overwith for rest
                    FindMessage(rvdMessFragment, rvdMess);

                    // Getting ready for next receive
                    socket?.BeginReceive(rcvBuffer, 0, rcvBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), socket);
                    receiveTtime = (DateTime.Now - startTime).TotalMilliseconds;
                }
                else
                {   // Zero length rvdMess received - Communication Cloosure but no sockted destructino here, becouse this also COuld be message about disconnection from the server side.               
                    // A zero-byte read means the peer closed. Partial text is dropped and no
                    // further receive is posted.
                    rvdMess.Clear();
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException exc) { OnException(this.socket, exc.Message + "\r\n" + exc.StackTrace, exc.SocketErrorCode); }
            catch (Exception exc) { OnException(this.socket, exc.Message + "\r\n" + exc.StackTrace, SocketError.SocketError); }
        }
        /// <summary>
        /// Find message in the received stream and raise the event
        /// </summary>
        /// <param name="received">Regceived snippet</param>
        /// <param name="rvdMess">Accumulated rvdMess</param>
        private void FindMessage(string received, StringBuilder rvdMess)
        {
            try
            {
                // Each pass removes one message from the front of rvdMess and recurses on the
                // rest. Several messages in one read are thus each raised, one recursion level per
                // message.
                Int32 message_start = received.IndexOf(som);
                // som not found: Some snippet is received but messages starting tag was not found
                if (message_start == -1)
                {
                    Int32 message_stop = received.IndexOf(eom);
                    if (message_stop == -1) { return; }
                    // The fragment only closes a message started earlier. For example, rvdMess
                    // "<message>ab" plus fragment "c</message>" gives "<message>abc</message>".
                    String mess_out = rvdMess.ToString().Remove(rvdMess.ToString().IndexOf("</message>")) + eom;
                    Int32 length = mess_out.Length;
                    rvdMess.Remove(0, length);
                    On_RecvMess(socket.Handle.ToInt32(), mess_out, null, false);
                    received = rvdMess.ToString();
                    if (received.Length != 0) FindMessage(received, rvdMess);
                }
                // Detected start tag
                else
                {
                    // message may start only form start of the received snippet
                    // start_pos must be 0 -> accepted
                    message_start += som.Length;
                    Int32 message_stop = received.IndexOf(eom);
                    // message end mark not found
                    if (message_stop == -1)
                    {
                        // No closing tag yet. rvdMess keeps the text until a later read completes
                        // it.
                        received = String.Empty;
                    }
                    else
                    {
                        // Message must be completed.
                        // If stop_pos is less then start_pos this means that portion of rvdMess now received contains both closing tag of premature rvdMess and correct message
                        if (message_stop < message_start)
                        {
                            // Processing correction and present part of accumulated rvdMess
                            String mess_out = rvdMess.ToString().Remove(rvdMess.ToString().IndexOf("</message>")) + eom;
                            Int32 length = mess_out.Length;
                            rvdMess.Remove(0, length);
                            On_RecvMess(socket.Handle.ToInt32(), mess_out, null, false);
                            received = rvdMess.ToString();
                            if (received.Length != 0) FindMessage(received, rvdMess);
                        }
                        // Usual case
                        else
                        {
                            // For example, "<message>hi</message>" gives message_start 9 and
                            // message_stop 11, so mess_out is 21 characters, all removed from the
                            // front.
                            String mess_out = som + rvdMess.ToString().Substring(message_start, message_stop - message_start) + eom;
                            Int32 length = mess_out.Length;
                            rvdMess.Remove(0, length);
                            On_RecvMess(socket.Handle.ToInt32(), mess_out, null, false);
                            received = rvdMess.ToString();
                            if (received.Length != 0) FindMessage(received, rvdMess);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are only logged. The accumulated text stays and is parsed again after
                // the next read.
                Log.LogUtils.WriteErrLog(exc, "FindMessage Exception: \r\nreceived part:\r\n" + received + "\r\nReceived rvdMess:" + rvdMess?.ToString(), true, "asyncClientErrors.txt");
            }
        }
        public event ClientMessReceivedHandler RvdMessEvent;
        public virtual void On_RecvMess(int hSocket, string rvdMess, string rvdError, bool error)
        {
            // Handlers receive the current socket; hSocket is not passed on.
            if (RvdMessEvent != null) RvdMessEvent(socket, rvdMess, rvdError, error);
        }
        public event ClientExceptionHandler ExceptionEvent;
        public void OnException(Socket socket, string errorMess, SocketError errCode)
        {
            if (ExceptionEvent != null) ExceptionEvent(socket, errorMess, errCode);
        }
        // Events defined
        public event ClientActionHandler ServerActionEvt;
        protected virtual void OnServerActionEvt(int hSocket, string mess)
        {
            if (ServerActionEvt != null) ServerActionEvt(hSocket, mess);
        }
        public void Close()
        {
            Disconnect();
            Dispose();
        }
        public void Dispose()
        {
            // Setting socket to null lets later calls see that it is closed. A still-pending
            // receive ends in the ObjectDisposedException handler.
            if (socket != null)
            {
                socket.Close();
                socket = null;
            }
        }
        ~BralerioAppsSyncClient()
        {
            Dispose();
        }
    }
}
