/*
 * Wraps a UdpClient for sending datagrams and finds a free local UDP port. Close, Dispose and the
 * finalizer all end in closing the client, so it is released even without an explicit Dispose
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace BradaTro.TCP.TcpConsole {
    public class UDP_Sender:IDisposable{
        public UdpClient sender;
        public int listenedChannelIdx = -1;
        public UDP_Sender() {
            sender = new UdpClient();
        }

        /// <summary>
        /// Sets the given socket option to true at socket level, for example
        /// SocketOptionName.Broadcast to allow sending to broadcast addresses.
        /// </summary>
        public UDP_Sender(SocketOptionName socketOptoionBroadcast) {
            sender = new UdpClient();
            sender.Client.SetSocketOption(SocketOptionLevel.Socket, socketOptoionBroadcast, true);
        }
        public void Send(byte[] payload, IPEndPoint remoteUdpEndPoint) {
            sender.Send(payload, payload.Length, remoteUdpEndPoint);
        }

        /// <summary>
        /// Checks the 500 ports after startingAtPort, drops those with an active UDP listener and
        /// returns the lowest free one, or -1: a start of 5000 scans 5001 to 5500. The port found
        /// is also printed to the console.
        /// </summary>
        public int FindInactiveUdpPort(int startingAtPort) {
            startingAtPort++;
            int numberOfPorts = 500;
            IEnumerable<int> allPorts = Enumerable.Range(startingAtPort, numberOfPorts);
            IEnumerable<int> usedPorts = (from p in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners() select p.Port);
            IEnumerable<int> join = allPorts.Join(usedPorts, p => p, used => used, (p, used) => p);
            var freePorts = from p in allPorts.Except(@join) select p;
            // FirstOrDefault gives 0 when every port in the range is taken, and the check below
            // turns that into -1.
            int inactPort = freePorts.FirstOrDefault();
            if(inactPort>0) {
                Console.WriteLine(inactPort);
                return inactPort;
            }
            return -1;
        }

        public void Close() {
            Dispose();
        }
        public void Dispose() {
            if(sender != null)
                sender.Close();
        }
        ~UDP_Sender() {
            Dispose();
        }
    }
}
