using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests {
    /// <summary>Datagrams between ports of 127.0.0.1, from sockets bound to the ports the calls use.</summary>
    sealed class Loopback : IDisposable {
        readonly Dictionary<int, UdpClient> sockets = new Dictionary<int, UdpClient>();

        /// <summary>Sends one datagram from 127.0.0.1:fromPort to 127.0.0.1:toPort.</summary>
        public void Send(int fromPort, int toPort, byte[] data) {
            if (!sockets.TryGetValue(fromPort, out UdpClient s))
                sockets[fromPort] = s = new UdpClient(new IPEndPoint(IPAddress.Loopback, fromPort));
            s.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, toPort));
        }

        public void Send(int fromPort, int toPort, string text) => Send(fromPort, toPort, Encoding.ASCII.GetBytes(text.Replace("\n", "\r\n")));

        /// <summary>count RTP packets of 160 samples from packet first on, payload type pt, one byte repeated.</summary>
        public void SendRtp(int fromPort, int toPort, int pt, byte value, int count, uint ssrc, int first = 0, int pace = 50) {
            for (int i = first; i < first + count; i++) {
                byte[] p = new byte[12 + 160];
                p[0] = 0x80; p[1] = (byte)pt;
                p[2] = (byte)(i >> 8); p[3] = (byte)i;
                uint ts = (uint)(i * 160);
                p[4] = (byte)(ts >> 24); p[5] = (byte)(ts >> 16); p[6] = (byte)(ts >> 8); p[7] = (byte)ts;
                p[8] = (byte)(ssrc >> 24); p[9] = (byte)(ssrc >> 16); p[10] = (byte)(ssrc >> 8); p[11] = (byte)ssrc;
                for (int j = 12; j < p.Length; j++) p[j] = value;
                Send(fromPort, toPort, p);
                if (i % pace == pace - 1) Thread.Sleep(2);
            }
        }

        public static string Sdp(int port, int pt = 0) =>
            $"v=0\no=- 1 1 IN IP4 127.0.0.1\ns=-\nc=IN IP4 127.0.0.1\nt=0 0\nm=audio {port} RTP/AVP {pt}\n";

        /// <summary>A SIP message from the phone on 5062 (Via) with these headers and body.</summary>
        public static string Sip(string first, string callId, string from, string to, string cseq, string body = "") =>
            $"{first}\nVia: SIP/2.0/UDP 127.0.0.1:5062;branch=z9hG4bK{cseq.Replace(' ', '-')}\nFrom: {from}\nTo: {to}\nCall-ID: {callId}\nCSeq: {cseq}\n" +
            (body.Length > 0 ? "Content-Type: application/sdp\n" : "") + $"Content-Length: {body.Replace("\n", "\r\n").Length}\n\n{body}";

        /// <summary>
        /// Phone 00aabbccdd0n on 2427 goes off hook and dials 201 (NTFY tid to tid + 3); the call agent on
        /// 2727 sends CRCX tid + 4 with media on rtp; once offered() returns, the phone's 200 with media on rtp + 2.
        /// </summary>
        public void MgcpConnect(int n, int rtp, int tid, Action offered) {
            string ep = "d1@00aabbccdd0" + n;
            foreach (string key in new[] { "fk0200", "fk0732", "fk0730", "fk0731" })
                Send(2427, 2727, $"NTFY {tid++} {ep} MGCP 1.0\nX: 1\nO: KY/{key}\n");
            Send(2727, 2427, $"CRCX {tid} {ep} MGCP 1.0\nC: A3C47F2{n}\nM: sendrecv\n\n" + Sdp(rtp));
            offered();
            Send(2427, 2727, $"200 {tid} OK\nI: FDE234C{n}\n\n" + Sdp(rtp + 2));
        }

        public void MgcpHangup(int n, int tid) => Send(2727, 2427, $"DLCX {tid} d1@00aabbccdd0{n} MGCP 1.0\nC: A3C47F2{n}\nI: FDE234C{n}\n");

        public void Dispose() {
            foreach (var s in sockets.Values) s.Close();
        }
    }
}
