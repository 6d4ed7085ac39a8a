/*
 * Broadcast callback that receives the message text and an IPEndPoint.
 */
using System.Net;

namespace BradaTro.UDP
{
            public delegate void UDP_Broadcast_Received
                                    (string mess,IPEndPoint endPoint);
   
}
