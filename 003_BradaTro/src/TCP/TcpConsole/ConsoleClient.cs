/*
 * Broadcast callback; a separate type from BradaTro.UDP.UDP_Broadcast_Received.
 */
using System.Net;

namespace BradaTro.TCP.TcpConsole
{
            public delegate void UDP_Broadcast_Received
                                    (string mess,IPEndPoint endPoint);
   
}
