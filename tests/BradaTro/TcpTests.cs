using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BradaTro.ExtendedTypes;
using BradaTro.Settings;
using BradaTro.TCP;
using BradaTro.TCP.TcpConsole;
using Xunit;
using Console = BradaTro.TCP.TcpConsole.TcpConsole;

namespace Tests.BradaTro {
    public class TcpTests {
        /// <summary>
        /// Polls for up to 100 × 50 ms = 5 s, then asserts once more so a timeout fails.
        /// </summary>
        static void WaitFor(Func<bool> condition) {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void ServerAndClientExchangeSplitAndJoinedFrames() {
            // Each test has its own ports so servers of different tests do not meet.
            const int port = 15100;
            var serverGot = new ConcurrentQueue<string>();
            var clientGot = new ConcurrentQueue<string>();
            // The service keeps accepted clients in the registry; bound to 127.0.0.1 the server sends through the local list.
            RegUserList.registeredUserList = RegUserList.localRegisteredUserList = new BlockingList<RegisteredUser>();
            var server = new AsyncServer("127.0.0.1", port, 20);
            server.SetupServerSocket();
            // Server.Send looks clients up by name in the registry, so each accepted connection is
            // added here.
            server.ClientAcceptedEvent += (c, m, e, err) => RegUserList.registeredUserList.Add(new RegisteredUser { Connection = c });
            server.RvdMessEvent += (c, m, e, err) => serverGot.Enqueue(m);
            server.Start();

            var client = new BralerioAppsSyncClient("127.0.0.1", port);
            client.SetupClient();
            client.RvdMessEvent += (s, m, e, err) => clientGot.Enqueue(m);
            Assert.True(client.Connect("127.0.0.1", port));
            WaitFor(() => RegUserList.registeredUserList.Count == 1);
            ConnectionInfo connection = RegUserList.registeredUserList[0].Connection;

            // With true, the text is wrapped in <message>. The sends with false must carry their
            // own framing.
            client.Send("<LOGIN>LOGIN</LOGIN><Text>line 1\r\n", true, false);
            WaitFor(() => serverGot.Count == 1);
            client.Send("<message><A>first", false, false);
            // The pause puts the halves in separate reads; the server joins them into one frame.
            Thread.Sleep(200);
            // One read holding one frame's end and a whole second frame yields two messages.
            client.Send("</A></message><message><B>second</B></message>", false, false);
            WaitFor(() => serverGot.Count == 3);
            Assert.Equal(new[] { "<message><LOGIN>LOGIN</LOGIN><Text>line 1\r\n</message>", "<message><A>first</A></message>", "<message><B>second</B></message>" }, serverGot.ToArray());

            server.Send(connection.Name, "<PLSLOGIN>PLSLOGIN</PLSLOGIN>", true, false, false);
            WaitFor(() => clientGot.Count == 1);
            server.SendToClient(connection, "<message><C>spl");
            Thread.Sleep(200);
            server.SendToClient(connection, "it</C></message>");
            WaitFor(() => clientGot.Count == 2);
            server.SendToClient(connection, "<message>3</message><message>4</message>");
            WaitFor(() => clientGot.Count == 4);
            Assert.Equal(new[] { "<message><PLSLOGIN>PLSLOGIN</PLSLOGIN></message>", "<message><C>split</C></message>", "<message>3</message>", "<message>4</message>" }, clientGot.ToArray());

            // A character whose bytes come in two reads arrives whole, on both sides.
            byte[] letter = Encoding.UTF8.GetBytes("<message>é</message>");
            // "<message>" is 9 bytes, so 10 bytes end after the first of the two UTF-8 bytes of
            // "é".
            connection.socket.Send(letter, 10, SocketFlags.None);
            Thread.Sleep(200);
            connection.socket.Send(letter, 10, letter.Length - 10, SocketFlags.None);
            WaitFor(() => clientGot.Count == 5);
            Assert.Equal("<message>é</message>", clientGot.Last());

            // A client that goes without notice is reported closed.
            string closed = null;
            server.ClientClosedEvt += (c, cause) => closed = cause;
            // This raw client never logs in, and closing it at the end of the using gives the
            // close cause checked below.
            using (var raw = new TcpClient("127.0.0.1", port)) {
                raw.GetStream().Write(letter, 0, 10);
                Thread.Sleep(200);
                raw.GetStream().Write(letter, 10, letter.Length - 10);
                // Three messages arrived earlier, so the fourth is this one.
                WaitFor(() => serverGot.Count == 4);
                Assert.Equal("<message>é</message>", serverGot.Last());
            }
            WaitFor(() => closed != null);
            Assert.Equal("Normal. Without notify.", closed);

            // Disposing the server with a client connected closes it without throwing.
            server.Dispose();
            client.Dispose();
        }

        /// <summary>
        /// Kept out of line so no reference to the server stays in the test's frame and the
        /// collector can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DisposeAServer(int port) {
            new AsyncServer("127.0.0.1", port, 20).Dispose();
        }

        [Fact]
        public void AFailedAcceptAndADisposedServerLeaveTheOthersAlone() {
            const int port = 15103;
            var accepted = new ConcurrentQueue<ConnectionInfo>();
            var server = new AsyncServer("127.0.0.1", port, 20);
            server.SetupServerSocket();
            server.ClientAcceptedEvent += (c, m, e, err) => accepted.Enqueue(c);
            // A client resets its connection before the server accepts it; the next one is still accepted.
            using (var reset = new TcpClient("127.0.0.1", port)) {
                // A zero linger makes the close send a reset instead of a normal close.
                reset.LingerState = new LingerOption(true, 0);
            }
            // The reset connection waits in the backlog before accepting starts.
            Thread.Sleep(200);
            server.Start();
            using (var next = new TcpClient("127.0.0.1", port)) {
                // Matching on the client's local port picks this connection, not the reset one.
                WaitFor(() => accepted.Any(c => c.rEndPoint is IPEndPoint ep && ep.Port == ((IPEndPoint)next.Client.LocalEndPoint).Port));
            }
            server.Dispose();

            // A server disposed and then collected leaves the users registered since in the list.
            DisposeAServer(port);
            // The registry is set after the disposal, so a finalizer that touched the list would
            // hit this one.
            var users = RegUserList.registeredUserList = new BlockingList<RegisteredUser>();
            users.Add(new RegisteredUser());
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(1, users.Count);
        }

        [Fact]
        public void UdpSenderSendsABroadcastWhenAskedTo() {
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Any, 15104)))
            using (var sender = new UDP_Sender(SocketOptionName.Broadcast)) {
                receiver.Client.ReceiveTimeout = 5000;
                // A send to the loopback broadcast address needs the broadcast option set by the
                // constructor.
                sender.Send(new byte[] { 1, 2 }, new IPEndPoint(IPAddress.Parse("127.255.255.255"), 15104));
                IPEndPoint from = null;
                Assert.Equal(new byte[] { 1, 2 }, receiver.Receive(ref from));
            }
        }

        [Fact]
        public void ARefusedConnectionIsReportedAsRefused() {
            // Nothing listens on this port, so the connect is refused.
            var client = new BralerioAppsSyncClient("127.0.0.1", 15101);
            client.SetupClient();
            object reported = null;
            client.ExceptionEvent += (s, m, code) => reported = code;
            Assert.False(client.Connect("127.0.0.1", 15101));
            Assert.Equal(SocketError.ConnectionRefused, reported);
            Assert.False(TcpChecker.CheckIsServerListening("127.0.0.1", 15101));
            client.Dispose();
        }

        [Fact]
        public void TcpConsoleIsFoundByUdpAndTalksOverTcp() {
            new Ltypes();
            int type = Ltypes.serverTypes["RecIt Server"];
            var console = new Console("127.0.0.1", 15000 + type, 15001 + type, "", "", 0, type, false, true);
            try {
                // The remote console listens for the reply on 60607 and for the output link on the listening port + 50.
                using (var replies = new UdpClient(new IPEndPoint(IPAddress.Loopback, 60607)))
                using (var discovery = new UdpClient()) {
                    var output = new TcpListener(IPAddress.Loopback, 15050 + type);
                    output.Start();
                    replies.Client.ReceiveTimeout = 5000;
                    // 14 is the byte length of "remote console". The console listens for discovery
                    // on 60656 plus the server type.
                    discovery.Send(Encoding.ASCII.GetBytes("remote console"), 14, new IPEndPoint(IPAddress.Loopback, 60656 + type));
                    IPEndPoint from = null;
                    string reply = Encoding.UTF8.GetString(replies.Receive(ref from));
                    Assert.StartsWith("RecIt Server:127.0.0.1:15002:30000:", reply);

                    using (var input = new TcpClient("127.0.0.1", 15000 + type)) {
                        input.GetStream().Write(Encoding.UTF8.GetBytes("127.0.0.1"), 0, 9);
                        output.Server.ReceiveTimeout = 5000;
                        // Waits up to 5 000 000 µs = 5 s for the console's connection, so
                        // AcceptTcpClient cannot block forever.
                        Assert.True(output.Server.Poll(5000000, SelectMode.SelectRead));
                        using (TcpClient back = output.AcceptTcpClient()) {
                            output.Stop();
                            back.ReceiveTimeout = 5000;
                            var buffer = new byte[4096];
                            Assert.Contains("Accepted by TCP Console Server of RecIt Server", Encoding.UTF8.GetString(buffer, 0, back.GetStream().Read(buffer, 0, buffer.Length)));

                            // Console is the TcpConsole alias, so this line goes out on the output
                            // link.
                            Console.WriteLine("status is fine");
                            Assert.Equal("status is fine", Encoding.UTF8.GetString(buffer, 0, back.GetStream().Read(buffer, 0, buffer.Length)));

                            input.GetStream().Write(Encoding.UTF8.GetBytes("show channels"), 0, 13);
                            Assert.Equal("show channels", Console.ReadLine());

                            // The remote console closes its connection while a line is awaited.
                            Task<string> read = Task.Run(() => Console.ReadLine());
                            // Closing the input makes the pending ReadLine return "remoteclosed".
                            input.Close();
                            Assert.True(read.Wait(5000));
                            Assert.Equal("remoteclosed", read.Result);
                        }
                    }
                }
            } finally {
                // Closed in finally so the console's listeners do not outlive a failed test.
                console.Close();
            }
        }
    }
}
