/*
 * Gives a server a remote console over TCP, which it finds through a UDP broadcast, and otherwise
 * uses the local console. The constructor stores settings in static fields, finds the server name
 * for serverType and listens for one UDP datagram on port 60656 + serverType. A broadcast starts a
 * listener thread on listeningPort and answers on UDP port 60607 with the server's name, address
 * and ports. The console's first data over the accepted connection is read as the address to
 * connect back to, on listeningPort + 50; from then on WriteLine and heartbeats use that sender
 * link, while ReadLine takes commands from the accepted stream. Until a console connects,
 * WriteLine buffers when outToTcp is set, and service-mode ReadLine blocks for the connect event;
 * all connection state is static, so the process has one remote console at a time.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Timers;
using System.Collections.Generic;

using BradaTro.Settings;
using System.Runtime.InteropServices;
using System.Diagnostics;
using BradaTro.ExtendedTypes;
using BradaTro.Log;


namespace BradaTro.TCP.TcpConsole
{
    public class TcpConsole
    {
        private UDP_BroadcastReceiver udpBCreceiver;
        private IPEndPoint backEP;

        /// <summary>
        /// Win32 key-down message and Enter key code, posted to the process's own main window when
        /// a console connects outside service mode.
        /// </summary>
        private const int VK_RETURN = 0x0D;
        private const int WM_KEYDOWN = 0x100;

        private static TcpClient receiver;
        private static TcpListener acceptReceiver;
        private static Thread receiverThread;
        private static NetworkStream receiverStream;

        public static TcpClient sender;
        private static NetworkStream senderStream;

        private static ManualResetEvent connectEvent;
        private static System.Timers.Timer pingTimer;

        /// <summary>
        /// Lines held while no console is connected; they are flushed before the next line once one
        /// connects.
        /// </summary>
        public static BlockingList<string> outBuffer;

        private static int serverType;
        private static string serverName;
        private static int logLevel;
        private static int listeningPort;
        private static int receiverPort;
        public static bool outToTcp;
        private static bool remoteConsoleIsConnected;
        private static bool isService;
        private static string ipAddress;
        private static string login;
        private static string password;
        /// <summary>
        /// Settings go into static fields, so a second instance replaces them and the shared buffer
        /// for all callers. serverName stays null if no entry of Ltypes.serverTypes has this value.
        /// </summary>
        public TcpConsole(string _ipAddress, int _listeningPort, int _receiverPort, string _login, string _password, int _logLevel, int _serverType, bool _outToTcp, bool _isService)
        {
            remoteConsoleIsConnected = false;

            ipAddress = _ipAddress;
            listeningPort = _listeningPort;
            receiverPort = _receiverPort;
            login = _login;
            password = _password;
            logLevel = _logLevel;
            serverType = _serverType;
            outToTcp = _outToTcp;
            isService = _isService;

            outBuffer = new BlockingList<string>();
            foreach (KeyValuePair<string, int> pair in Ltypes.serverTypes)
            {
                if (pair.Value == serverType)
                {
                    serverName = pair.Key;
                    break;
                }
            }

            SetupUdpBroadcastReceiver();
        }

        [DllImport("User32.Dll", EntryPoint = "PostMessageA")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        /// <summary>
        /// A receiver is created only when none exists; serverType 3, for example, listens on UDP
        /// port 60659. Setup errors are logged, not thrown.
        /// </summary>
        private void SetupUdpBroadcastReceiver()
        {
            try
            {
                if (udpBCreceiver == null)
                {
                    udpBCreceiver = new UDP_BroadcastReceiver();
                    udpBCreceiver.UDP_BroadcastReceivedEvent += new UDP_Broadcast_Received(UdpBCreceiver_UDP_BroadcastReceivedEvent);
                    udpBCreceiver.StartReceiveUdpMessages((60656 + serverType));
                    if (logLevel >= 2)
                        LogUtils.WriteLog("Tcp Console::", "Broadcast receiver is set up. Listening port: " + (60656 + serverType).ToString(), true, "tclog.txt");
                }
            }
            catch (Exception ex)
            {
                if (logLevel >= 1)
                    LogUtils.WriteErrLog(ex, "UDP Broadcat receiver set up error.\r\n" + ex.StackTrace, true, "tcerr.txt");
            }
        }

        /// <summary>
        /// Runs on the receiver's callback thread. The lowercased first colon-separated field
        /// decides the case: anything but "remote console closed" is a discovery request, which is
        /// ignored while a console is connected, apart from the receiver being rebuilt after 300
        /// ms.
        /// </summary>
        private void UdpBCreceiver_UDP_BroadcastReceivedEvent(string mess, IPEndPoint endPoint)
        {
            if (mess.ToLower().Split(':')[0] != @"remote console closed")
            {
                if (remoteConsoleIsConnected)
                {
                    Thread.Sleep(300);
                    udpBCreceiver.UDP_BroadcastReceivedEvent -= new UDP_Broadcast_Received(UdpBCreceiver_UDP_BroadcastReceivedEvent);
                    udpBCreceiver.Close();
                    udpBCreceiver = null;
                    SetupUdpBroadcastReceiver();
                    return;
                }

                Ltypes ltypes = new Ltypes();
                // The reply goes to the broadcaster's address at the fixed port 60607, not to the
                // port the datagram came from.
                backEP = new IPEndPoint(endPoint.Address, 60607);
                // Subscribed before the listener starts, so the connect-back handler is in place
                // when the listener thread raises ClientConnectedEvent.
                ClientConnectedEvent += new ClientConnected(TcpConsole_ClientConnectedEvent);
                udpBCreceiver.UDP_BroadcastReceivedEvent -= new UDP_Broadcast_Received(UdpBCreceiver_UDP_BroadcastReceivedEvent);
                udpBCreceiver.Close();
                udpBCreceiver = null;
                StartAccept(ipAddress, listeningPort, null, null);
                // Gives the listener thread time to start listening before the reply tells the
                // console where to connect.
                Thread.Sleep(50);
                using (UDP_Sender clientUdpSender = new UDP_Sender())
                {
                    // Waits 100 ms per server type before answering (300 ms for type 3), so
                    // servers of different types reply at different times.
                    Thread.Sleep(100 * serverType);
                    clientUdpSender.Send(Encoding.UTF8.GetBytes(serverName + ":" + ipAddress + ":" + (15000 + serverType).ToString() + ":" + 30000.ToString()
                        + ":" + "\r\nYou have 30 seconds to connect."), backEP);
                    System.Console.WriteLine("UDP Confirmation sent to port " + backEP.Port.ToString());
                }
            }

            // A close message names the port of the server the console used, e.g. "remote console
            // closed:15003"; TCP is closed only when that matches 15000 + serverType, while the
            // connect handler is removed either way.
            if (mess.ToLower().Split(':')[0] == @"remote console closed")
            {
                udpBCreceiver.UDP_BroadcastReceivedEvent -= new UDP_Broadcast_Received(UdpBCreceiver_UDP_BroadcastReceivedEvent);
                udpBCreceiver.Close();
                udpBCreceiver = null;

                if (logLevel >= 2)
                    LogUtils.WriteLog("Tcp Console Close:", "UDP Close Message Received. Remote console used server: " + mess.Split(':')[1], true, "tclog.txt");

                ClientConnectedEvent -= new ClientConnected(TcpConsole_ClientConnectedEvent);
                if (mess.Split(':')[1] == (15000 + serverType).ToString())
                    if (tcpOpened)
                        CloseTcp();
            }
            // The receiver is rebuilt after either branch, because each receiver takes only one
            // datagram.
            SetupUdpBroadcastReceiver();
        }

        public delegate void ClientConnected(string ipAddress, int port);

        public static event ClientConnected ClientConnectedEvent;

        private static bool tcpOpened = false;

        /// <summary>
        /// Raised from the listener thread with the address text the console sent. In service mode
        /// it marks the console connected and sets connectEvent if a ReadLine is already waiting on
        /// it; then it opens the sender link back to the console.
        /// </summary>
        private static void TcpConsole_ClientConnectedEvent(string ipAddress, int port)
        {
            if (logLevel >= 2)
                LogUtils.WriteLog("Service:", "Remote Console connected.", true, "tclog.txt");
            if (!isService)
            {
                IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
                PostMessage(hwnd, WM_KEYDOWN, VK_RETURN, 0);
            }
            else
            {
                remoteConsoleIsConnected = true;
                if (connectEvent != null)
                {
                    connectEvent.Set();
                }
            }
            tcpOpened = true;
            ConnectSender(ipAddress, port);
        }

        private static int result = 1;
        /// <summary>
        /// Returns at once with whatever the shared result field holds at that moment, without
        /// waiting for the receiver thread.
        /// </summary>
        private int StartAccept(string localAddress, int listeningPort, string login, string password)
        {
            receiverThread = new Thread(delegate()
            {
                result = StartReceiver(localAddress, listeningPort, login, password);
            });
            receiverThread.Start();
            return result;
        }

        /// <summary>
        /// Accepts a single client. The first chunk, up to 4096 bytes, is decoded as the
        /// connect-back address and passed with listeningPort to ClientConnectedEvent, and then
        /// both loops exit; a client that closes before sending raises nothing. The finally block
        /// always stops the listener, so no second client is accepted, but the accepted stream
        /// stays in receiverStream for GetReadedLine. The logged code is 0 after a connection, -1
        /// after a socket error and -2 after any other error.
        /// </summary>
        private int StartReceiver(string localAddress, int listeningPort, string login, string password)
        {
            if (logLevel >= 2)
                LogUtils.WriteLog("TCP Console Server. Start Receiver.", localAddress + ":" + listeningPort.ToString(), true, "tclog.txt");
            receiver = null;
            try
            {
                IPAddress localAdd = IPAddress.Parse(localAddress);
                acceptReceiver = new TcpListener(localAdd, listeningPort);

                acceptReceiver.Start();

                byte[] bytes = new byte[4096];

                string connectedIpAddress = null;
                do
                {
                    connectedIpAddress = null;
                    receiverStream = acceptReceiver.AcceptTcpClient().GetStream();

                    int i;
                    while ((i = receiverStream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        connectedIpAddress = Encoding.UTF8.GetString(bytes, 0, i);
                        Thread.Sleep(50);
                        ClientConnectedEvent(connectedIpAddress, listeningPort);
                        result = 0;
                        break;
                    }
                    break;
                } while (true);
            }
            catch (SocketException)
            {
                System.Console.WriteLine("Socket Error.");
                if (logLevel >= 2)
                    LogUtils.WriteLog("Connection progress:", "Listener closed at exception 1.", true, "tclog.txt");
                result = -1;
            }
            catch (Exception)
            {
                System.Console.WriteLine("Global Error.");
                if (logLevel >= 2)
                    LogUtils.WriteLog("Connection progress:", "Listener closed at exception 2.", true, "tclog.txt");
                result = -2;
            }
            finally
            {
                if (acceptReceiver != null)
                {
                    bool ss = receiverStream != null;
                    acceptReceiver.Stop();
                    acceptReceiver = null;

                    if (logLevel >= 2)
                        LogUtils.WriteLog("Connection progress:", "Listener closed.  Exit code: " + result.ToString(), true, "tclog.txt");
                    System.Console.WriteLine("Listener closed. Exit code: " + result.ToString() + "\r\nSocket is connected = " + ss.ToString() + "\r\nReceive Stream: " + (receiverStream != null ? "Exists" : "Is null"));
                }
                else
                {
                    if (logLevel >= 2)
                        LogUtils.WriteLog("Connection progress:", "Listener closed.", true, "tclog.txt");
                }
                result = -3;
            }
            result = -4;
            return result;
        }

        /// <summary>
        /// The 5-second heartbeat starts before the connect, and SendCommand skips it while
        /// senderStream is null. The link goes to the address the console sent at listeningPort +
        /// 50 (15053 for 15003), and NoDelay makes short lines go out at once. A failed connect is
        /// logged and leaves senderStream unset.
        /// </summary>
        private static void ConnectSender(string ipAddress, int listeningPort)
        {
            pingTimer = new System.Timers.Timer(5000);
            pingTimer.AutoReset = true;
            pingTimer.Elapsed += new ElapsedEventHandler(pingTimer_Elapsed);
            pingTimer.Start();

            try
            {
                sender = new TcpClient(ipAddress, listeningPort + 50);
                SetNodelay(true);
                Byte[] data = System.Text.Encoding.UTF8.GetBytes("\r\nAccepted by TCP Console Server of " + serverName + "!" +
                        "\r\nSender Remote Endpoint: " + sender.Client.RemoteEndPoint.ToString() + "\r\nSender Local Endpoint: " + sender.Client.LocalEndPoint.ToString());
                senderStream = sender.GetStream();
                senderStream.Write(data, 0, data.Length);
                System.Console.WriteLine("Sender is set up.");
                if (logLevel >= 2)
                    LogUtils.WriteLog("Connection progress:", "Sender is set up.", true, "tclog.txt");
            }
            catch (ArgumentNullException)
            {
                System.Console.WriteLine("Sender Argument Setup Error.");
                if (logLevel >= 2)
                    LogUtils.WriteLog("Connection progress:", "Sender Setup Error 1.", true, "tclog.txt");
            }
            catch (SocketException)
            {
                System.Console.WriteLine("Sender Socket Setup Error.");
                if (logLevel >= 2)
                    LogUtils.WriteLog("Connection progress:", "Sender Setup Error 2.", true, "tclog.txt");
            }
        }

        private static void pingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendCommand("__HEARTBEAT");
        }

        /// <summary>
        /// Writes the raw text with no delimiter; write errors are not caught here.
        /// </summary>
        private static void SendCommand(string command)
        {
            if (senderStream != null)
            {
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(command);
                senderStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Re-reads the stream from sender on each call and writes only while the client reports
        /// Connected. Failures are only logged, so the caller cannot tell whether the text went
        /// out.
        /// </summary>
        private static void Send(string message)
        {
            try
            {
                if (sender != null)
                {
                    Byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
                    senderStream = sender.GetStream();
                    if (sender.Connected)
                    {
                        senderStream.Write(data, 0, data.Length);

                        if (logLevel >= 2)
                            LogUtils.WriteLog("TcpConsole. Sent overTCP.", "\r\n" + message + "\r\n", true, "tclog.txt");
                    }
                    else
                    {
                        if (logLevel >= 2)
                            LogUtils.WriteLog("TcpConsole. Wait send overTCP.", "Sender NOT connected!!!\r\n", true, "tclog.txt");
                    }
                }
                else
                {
                    if (logLevel >= 2)
                        LogUtils.WriteLog("TcpConsole. Wait send overTCP.", "Sender Stream is NULL!", true, "tclog.txt");
                }
            }
            catch (Exception ex)
            {
                if (logLevel >= 1)
                    LogUtils.WriteErrLog(ex, "TcpConsole. Error send over TCP.\r\n" + ex.StackTrace, true, "tcerr.txt");
            }
        }

        public static void SetNodelay(bool isNoDelay)
        {
                if (sender != null && sender.Client != null)
                {
                    sender.Client.NoDelay = isNoDelay;
                }
        }

        public static void Write(string text)
        {
            if (isService)
            { }
            else
                System.Console.Write(text);
        }

        /// <summary>
        /// When connected, buffered lines go first with "\r\n" appended to each, then text with no
        /// line ending added; with no sender the text is only logged. When not connected and
        /// outToTcp is set, the buffer drops its oldest entry once 1000 are held, so the 1001st
        /// line evicts the first. Otherwise the text goes to standard output.
        /// </summary>
        public static void WriteLine(string text)
        {
            if (remoteConsoleIsConnected)
            {
                if (sender != null)
                {
                    if (outBuffer.Count > 0)
                    {
                        for (int i = 0; i < outBuffer.Count; i++)
                        {
                            Send(outBuffer[i] + "\r\n");
                        }
                        outBuffer.Clear();
                    }

                    Send(text);
                    if (logLevel >= 2)
                        LogUtils.WriteLog("TcpConsole. Send overTCP:", text, true, "tclog.txt");
                }
                else
                {
                    if (logLevel >= 2)
                        LogUtils.WriteLog("TcpConsole. Send overTCP error:", "Sender is NULL!", true, "tclog.txt");
                }
            }
            else
            {
                if (outToTcp)
                {
                    try
                    {
                        if (outBuffer.Count >= 1000)
                        {
                            outBuffer.RemoveAt(0);
                        }
                        outBuffer.Add(text);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    System.Console.WriteLine(text);
                }
            }
        }

        public static string res = string.Empty;

        /// <summary>
        /// In service mode this only asks the remote console for a key press and returns without
        /// waiting for an answer.
        /// </summary>
        public static void ReadKey(bool isService)
        {
            if (isService)
            {
                SendCommand("commandReadKey");
            }
            else
            {
                System.Console.ReadKey();
            }
        }

        /// <summary>
        /// In service mode before any console has connected, it waits on a new connectEvent until
        /// the connect handler sets it, then reads from the accepted stream; a connection made
        /// earlier has already set the flag and skips the wait. Errors come back as "socketError",
        /// "readLineError" or "normalSocketError", and the first two close TCP before returning.
        /// </summary>
        public static string ReadLine()
        {
            try
            {
                if (!remoteConsoleIsConnected)
                {
                    if (isService)
                    {
                        if (logLevel >= 2)
                            LogUtils.WriteLog("Service [ReadLine]:", "Remote console not connected yet.", true, "tclog.txt");
                        using (connectEvent = new ManualResetEvent(false))
                        {
                            connectEvent.WaitOne();
                        }
                        if (logLevel >= 2)
                            LogUtils.WriteLog("Connection Event is set. Receiver Stream = " + (receiverStream == null ? " NULL" : "NOT NULL"), "", true, "tclog.txt");


                        return GetReadedLine(false);
                    }
                    else
                    {
                        return System.Console.ReadLine();
                    }
                }
                else
                {
                    return GetReadedLine(true);
                }
            }
            catch (SocketException ex)
            {
                if (logLevel >= 1)
                    LogUtils.WriteErrLog(ex, "[ReadLine]:" + ex.StackTrace, true, "tcerr.txt");
                if (tcpOpened)
                    CloseTcp();
                return @"socketError";
            }
            catch (Exception ex)
            {
                if (tcpOpened)
                {
                    if (logLevel >= 1)
                        LogUtils.WriteErrLog(ex, "[ReadLine]:\r\n" + ex.Message + "\r\n" + ex.StackTrace, true, "tcerr.txt");
                    CloseTcp();
                    return @"readLineError";
                }
                else
                    return @"normalSocketError";
            }
        }

        /// <summary>
        /// Takes each chunk of up to 2048 bytes as one whole command. "KeyEnterPressed" becomes an
        /// empty line, and "remoteclosed" or "remoteerror" in any case mark the console gone and
        /// close TCP, while the text is still returned. Without a receiver stream the service path
        /// gets "timerExpired", and the connected path reads the local console.
        /// </summary>
        private static string GetReadedLine(bool fromMain)
        {
            System.Console.WriteLine("DEBUG. Method [ReadLine] entry.");
            if (logLevel >= 2)
                LogUtils.WriteLog("DEBUG.", "Method [ReadLine] entry. From Main = " + fromMain.ToString(), true, "tclog.txt");

            bool receivedReadLine = false;
            if (receiverStream != null)
            {
                while (!receivedReadLine && result != -9)
                {
                    byte[] bytes = new byte[2048];
                    string connectedIpAddress = "remoteclosed";

                    int i;
                    while ((i = receiverStream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        connectedIpAddress = Encoding.UTF8.GetString(bytes, 0, i);

                        if (logLevel > 5)
                            LogUtils.WriteLog("TcpConsole. Line readed overTCP.", "\r\n" + connectedIpAddress + "\r\n", true, "tclog.txt");

                        // Heartbeat acknowledgements share the stream with commands; StartsWith
                        // also skips a chunk where other text follows the acknowledgement.
                        if (connectedIpAddress.StartsWith("__HEARTBEAT_ACK"))
                            continue;

                        if (connectedIpAddress == "KeyEnterPressed")
                        {
                            connectedIpAddress = @"";
                        }
                        // res is static, so the last received command stays visible to later
                        // callers.
                        res = connectedIpAddress;
                        receivedReadLine = true;
                        if (connectedIpAddress.ToLower() == @"remoteclosed")
                        {
                            if (logLevel >= 2)
                                LogUtils.WriteLog("Service:", "Remote console disconnected by it's command.", true, "tclog.txt");
                            remoteConsoleIsConnected = false;
                            if (tcpOpened)
                                CloseTcp();
                        }
                        if (connectedIpAddress.ToLower() == @"remoteerror")
                        {
                            if (logLevel >= 2)
                                LogUtils.WriteLog("Service:", "Remote console disconnected with error.", true, "tclog.txt");
                            if (tcpOpened)
                                CloseTcp();
                            remoteConsoleIsConnected = false;
                        }

                        System.Console.WriteLine("DEBUG. Method [ReadLine] exit with received command:    " + res);
                        return res;
                    }
                    // Read returned 0: the remote console has closed the connection.
                    res = "remoteclosed";
                    remoteConsoleIsConnected = false;
                    if (tcpOpened)
                        CloseTcp();
                    return res;
                }

                System.Console.WriteLine("DEBUG. Method [ReadLine] exit.");
                return res;
            }
            else
            {
                if (!fromMain)
                {
                    return "timerExpired";
                }
                else
                    return System.Console.ReadLine();
            }
        }

        private static void TcpConsole_ReadLineReceivedEvent(string message)
        {
            res = message;
        }

        /// <summary>
        /// Each resource is set to null after it is closed, so the next connection builds fresh
        /// ones. Any error is logged, not thrown.
        /// </summary>
        public static void CloseTcp()
        {
            try
            {
                if (pingTimer != null)
                {
                    pingTimer.Stop();
                    pingTimer.Dispose();
                }

                tcpOpened = false;
                remoteConsoleIsConnected = false;
                ClientConnectedEvent -= new ClientConnected(TcpConsole_ClientConnectedEvent);

                if (acceptReceiver != null)
                {
                    if (acceptReceiver.Server != null)
                    {
                        acceptReceiver.Stop();
                        acceptReceiver = null;
                    }
                    else
                    {
                        acceptReceiver.Stop();
                        acceptReceiver = null;
                    }
                }

                if (sender != null)
                {
                    if (senderStream != null)
                    {
                        senderStream.Close();
                        senderStream = null;
                    }
                    sender.Close();
                    sender = null;
                }

                if (receiverStream != null)
                {
                    receiverStream.Close();
                    receiverStream = null;
                }

                if (receiver != null)
                {
                    receiver.Close();
                    receiver = null;
                }
                if (logLevel >= 2)
                    LogUtils.WriteLog("Closing Tcp Console", "Closed Without errors.", true, "tclog.txt");

            }
            catch (Exception ex)
            {
                if (logLevel >= 1)
                    LogUtils.WriteErrLog(ex, "TCP Console closing error.\r\n" + ex.StackTrace, true, "tcerr.txt");
            }
        }

        /// <summary>
        /// Stops UDP discovery as well as the TCP link.
        /// </summary>
        public void Close()
        {
            udpBCreceiver.Close();
            CloseTcp();
        }
    }

    /// <summary>
    /// Takes one UDP datagram per StartReceiveUdpMessages call and raises
    /// UDP_BroadcastReceivedEvent with its text and the sender's endpoint.
    /// </summary>
    public class UDP_BroadcastReceiver
    {
        public UdpClient u;
        public UdpState s;
        public UdpClient udpBroadcastReceiver;
        private bool active = false;
        public UDP_BroadcastReceiver()
        {
        }

        public event UDP_Broadcast_Received UDP_BroadcastReceivedEvent;

        protected virtual void On_UDP_BroadcastReceivedEvent(string mess, IPEndPoint endPoint)
        {
            if (UDP_BroadcastReceivedEvent != null)
                UDP_BroadcastReceivedEvent(mess, endPoint);
        }

        /// <summary>
        /// EndReceive fills e with the sender's endpoint, and the bytes are decoded as ASCII, which
        /// turns other bytes into '?'. No new receive is started, and every exception is swallowed,
        /// including the one raised when the receiver is closed while waiting.
        /// </summary>
        public void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient c = (UdpClient)((UdpState)(ar.AsyncState)).u;
                IPEndPoint e = (IPEndPoint)((UdpState)(ar.AsyncState)).e;

                Byte[] receiveBytes = c.EndReceive(ar, ref e);

                string receiveString = Encoding.ASCII.GetString(receiveBytes);
                System.Console.WriteLine("Received: {0}", receiveString);
                On_UDP_BroadcastReceivedEvent(receiveString, e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Binds to the port on all local addresses, so a port already in use makes the UdpClient
        /// constructor throw to the caller.
        /// </summary>
        public void StartReceiveUdpMessages(int udpPort)
        {
            IPEndPoint e = new IPEndPoint(IPAddress.Any, udpPort);
            u = new UdpClient(e);
            s = new UdpState();
            s.e = e;
            s.u = u;
            System.Console.WriteLine("Listening for UDP messages...");
            u.BeginReceive(new AsyncCallback(ReceiveCallback), s);
        }

        public void UdpCancellation()
        {
            active = false;
        }

        /// <summary>
        /// s.u and u are the same client, set together when receiving starts.
        /// </summary>
        public void Close()
        {
            if (u != null)
            {
                u.Close();
                u = null;
            }
            if (s != null)
            {
                s.u.Close();
                s = null;
            }
        }
    }

    /// <summary>
    /// Carries the receiving client and endpoint to the callback through BeginReceive's state
    /// argument.
    /// </summary>
    public class UdpState
    {
        public IPEndPoint e;
        public UdpClient u;
    }
}
