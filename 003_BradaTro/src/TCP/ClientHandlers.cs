/*
 * Client socket callback types; the message and exception handlers pass the Socket, while
 * ClientActionHandler passes an int hSocket.
 */
using System.Net.Sockets;

namespace BradaTro.TCP
{
        public delegate void ClientActionHandler(int hSocket, string mess);
        public delegate void ClientMessReceivedHandler(Socket socket, string rvdMess, string errorMess, bool error);
        public delegate void ClientExceptionHandler(
                    Socket socket,
                    string errorMess,
                    SocketError errCode);
   
}
