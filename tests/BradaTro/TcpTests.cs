using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BradaTro.ExtendedTypes;
using BradaTro.Settings;
using BradaTro.TCP;
using Xunit;
using Console = BradaTro.TCP.TcpConsole.TcpConsole;

namespace Tests.BradaTro {
    public class TcpTests {
        static void WaitFor(Func<bool> condition) {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void ServerAndClientExchangeSplitAndJoinedFrames() {
            const int port = 15100;
            var serverGot = new ConcurrentQueue<string>();
            var clientGot = new ConcurrentQueue<string>();
            // The service keeps accepted clients in the registry; bound to 127.0.0.1 the server sends through the local list.
            RegUserList.registeredUserList = RegUserList.localRegisteredUserList = new BlockingList<RegisteredUser>();
            var server = new AsyncServer("127.0.0.1", port, 20);
            server.SetupServerSocket();
            server.ClientAcceptedEvent += (c, m, e, err) => RegUserList.registeredUserList.Add(new RegisteredUser { Connection = c });
            server.RvdMessEvent += (c, m, e, err) => serverGot.Enqueue(m);
            server.Start();

            var client = new BralerioAppsSyncClient("127.0.0.1", port);
            client.SetupClient();
            client.RvdMessEvent += (s, m, e, err) => clientGot.Enqueue(m);
            Assert.True(client.Connect("127.0.0.1", port));
            WaitFor(() => RegUserList.registeredUserList.Count == 1);
            ConnectionInfo connection = RegUserList.registeredUserList[0].Connection;

            client.Send("<LOGIN>LOGIN</LOGIN><Text>line 1\r\n", true, false);
            WaitFor(() => serverGot.Count == 1);
            client.Send("<message><A>first", false, false);
            Thread.Sleep(200);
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

            // A client that goes without notice is reported closed.
            string closed = null;
            server.ClientClosedEvt += (c, cause) => closed = cause;
            using (var raw = new TcpClient("127.0.0.1", port)) { }
            WaitFor(() => closed != null);
            Assert.Equal("Normal. Without notify.", closed);

            // Disposing the server with a client connected closes it without throwing.
            server.Dispose();
            client.Dispose();
        }

        [Fact]
        public void ARefusedConnectionIsReportedAsRefused() {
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
                    discovery.Send(Encoding.ASCII.GetBytes("remote console"), 14, new IPEndPoint(IPAddress.Loopback, 60656 + type));
                    IPEndPoint from = null;
                    string reply = Encoding.UTF8.GetString(replies.Receive(ref from));
                    Assert.StartsWith("RecIt Server:127.0.0.1:15002:30000:", reply);

                    using (var input = new TcpClient("127.0.0.1", 15000 + type)) {
                        input.GetStream().Write(Encoding.UTF8.GetBytes("127.0.0.1"), 0, 9);
                        output.Server.ReceiveTimeout = 5000;
                        Assert.True(output.Server.Poll(5000000, SelectMode.SelectRead));
                        using (TcpClient back = output.AcceptTcpClient()) {
                            output.Stop();
                            back.ReceiveTimeout = 5000;
                            var buffer = new byte[4096];
                            Assert.Contains("Accepted by TCP Console Server of RecIt Server", Encoding.UTF8.GetString(buffer, 0, back.GetStream().Read(buffer, 0, buffer.Length)));

                            Console.WriteLine("status is fine");
                            Assert.Equal("status is fine", Encoding.UTF8.GetString(buffer, 0, back.GetStream().Read(buffer, 0, buffer.Length)));

                            input.GetStream().Write(Encoding.UTF8.GetBytes("show channels"), 0, 13);
                            Assert.Equal("show channels", Console.ReadLine());
                        }
                    }
                }
            } finally {
                console.Close();
            }
        }
    }
}
