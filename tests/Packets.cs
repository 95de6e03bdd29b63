/*
 * Builds raw IPv4 packets with TCP, UDP or ICMP echo bodies for tests to inject, and reads fields
 * back from packets that come back. Every reader assumes a 20-byte IPv4 header with no options,
 * and the TCP readers also a 20-byte TCP header.
 */
using System;
using System.Net;
using System.Text;
using EZLink.Services;

namespace Tests
{
    /// <summary>Builds the IPv4 packets a peer would send, and checks the ones that come back.</summary>
    public static class Packets
    {
        public static byte[] Ip(string src, string dst, byte protocol, byte[] body)
        {
            // Fixed 20-byte header: 0x45 is version 4 with five 32-bit words, the total length
            // goes big-endian into bytes 2 and 3, TTL is 64, and the checksum is computed while
            // its field is still zero.
            var p = new byte[20 + body.Length];
            p[0] = 0x45; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[8] = 64; p[9] = protocol;
            IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 12);
            IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 16);
            ushort cs = PacketHelper.CalculateChecksum(p, 0, 20);
            p[10] = (byte)cs; p[11] = (byte)(cs >> 8);
            body.CopyTo(p, 20);
            return p;
        }

        public static byte[] Tcp(string src, int sport, string dst, int dport, uint seq, uint ack, byte flags, string data = "", int window = 0xFFFF)
        {
            var payload = Encoding.UTF8.GetBytes(data);
            var tcp = new byte[20 + payload.Length];
            Put16(tcp, 0, sport); Put16(tcp, 2, dport); Put32(tcp, 4, seq); Put32(tcp, 8, ack);
            // 0x50 sets a 20-byte header with no options, so a SYN built here carries no window
            // scale.
            tcp[12] = 0x50; tcp[13] = flags; Put16(tcp, 14, window);
            payload.CopyTo(tcp, 20);
            return Ip(src, dst, 6, tcp);
        }

        public static byte[] Udp(string src, int sport, string dst, int dport, string data)
        {
            var payload = Encoding.UTF8.GetBytes(data);
            var udp = new byte[8 + payload.Length];
            Put16(udp, 0, sport); Put16(udp, 2, dport); Put16(udp, 4, udp.Length);
            payload.CopyTo(udp, 8);
            return Ip(src, dst, 17, udp);
        }

        public static byte[] EchoRequest(string src, string dst, ushort id, byte[] payload)
        {
            var icmp = new byte[8 + payload.Length];
            // Type 8 is an echo request; the identifier goes big-endian into bytes 4 and 5 and the
            // sequence number is 1.
            icmp[0] = 8; icmp[4] = (byte)(id >> 8); icmp[5] = (byte)id; icmp[7] = 1;
            payload.CopyTo(icmp, 8);
            ushort cs = PacketHelper.CalculateChecksum(icmp, 0, icmp.Length);
            icmp[2] = (byte)cs; icmp[3] = (byte)(cs >> 8);
            return Ip(src, dst, 1, icmp);
        }

        private static void Put16(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
        private static void Put32(byte[] b, int at, uint v) { Put16(b, at, (int)(v >> 16)); Put16(b, at + 2, (int)v); }

        /// <summary>
        /// Reads a big-endian 16-bit value at an offset into the transport header; Seq and Ack join
        /// two of these, and Flags reads byte 13 of the TCP header.
        /// </summary>
        public static int Port(byte[] p, int at) => p[20 + at] << 8 | p[21 + at];
        public static uint Seq(byte[] p) => (uint)(Port(p, 4) << 16 | Port(p, 6));
        public static uint Ack(byte[] p) => (uint)(Port(p, 8) << 16 | Port(p, 10));
        public static byte Flags(byte[] p) => p[33];
        public static string Text(byte[] p, int headerLength) => Encoding.UTF8.GetString(p, 20 + headerLength, p.Length - 20 - headerLength);
        public static string Source(byte[] p) => new IPAddress(p[12..16]).ToString();
        public static string Dest(byte[] p) => new IPAddress(p[16..20]).ToString();

        public static bool IsTcp(byte[] p, int sport, int dport) => p[9] == 6 && Port(p, 0) == sport && Port(p, 2) == dport;

        public static bool IpChecksumOk(byte[] p) => PacketHelper.CalculateChecksum(p, 0, 20) == 0;

        /// <summary>Ones'-complement sum over the pseudo-header and the segment, as a receiver checks it.</summary>
        public static bool TcpChecksumOk(byte[] p)
        {
            // Pseudo-header first: protocol 6 plus the TCP length, then source and destination
            // addresses as 16-bit words; an odd last byte is padded with zero, carries are folded
            // back, and a correct segment sums to 0xFFFF. For a 44-byte packet the sum starts at 6
            // + 24 = 30.
            long sum = 6 + (p.Length - 20);
            for (int i = 12; i < 20; i += 2) sum += p[i] << 8 | p[i + 1];
            for (int i = 20; i < p.Length; i += 2) sum += p[i] << 8 | (i + 1 < p.Length ? p[i + 1] : 0);
            while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            return sum == 0xFFFF;
        }
    }
}
