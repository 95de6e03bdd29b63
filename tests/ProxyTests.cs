using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EZLink.Services;
using Xunit;
using static Tests.Packets;

namespace Tests
{
    /// <summary>A managed client in a network with a hand-made controller whose packets come by relay as IPIP.</summary>
    public sealed class ProxyLab : IDisposable
    {
        /// <summary>
        /// The field initializer creates the Lab before the constructor starts the client; Dispose
        /// stops the fake member before the Lab.
        /// </summary>
        public readonly Lab Lab = new Lab();
        public readonly NetworkService Dev;
        public readonly FakeMember Ctl;

        public ProxyLab()
        {
            Dev = Lab.Client("dev");
            Ctl = Lab.FakeNetwork(Dev, "fake-C");
        }

        /// <summary>
        /// Wraps an inner packet as IPIP from the fake's virtual IP to the client's and sends it
        /// through the fake member.
        /// </summary>
        public void Send(byte[] inner) => Ctl.Send(PacketHelper.EncapsulateIpip(inner, Ctl.Vip, Dev.VirtualIp));

        public void Dispose() { Ctl.Dispose(); Lab.Dispose(); }
    }

    public class ProxyTests : IClassFixture<ProxyLab>
    {
        private readonly ProxyLab _lab;
        private string Ctl => _lab.Ctl.Vip;

        public ProxyTests(ProxyLab lab) => _lab = lab;

        private byte[] FromLan(Func<byte[], bool> match, string what)
        {
            var p = _lab.Ctl.Packet(q => Source(q) == "127.0.0.1" && match(q), what);
            Assert.Equal(Ctl, Dest(p));
            Assert.True(IpChecksumOk(p), "IP checksum of " + what);
            return p;
        }

        [Fact]
        public void TcpUdpAndPingToTheLanGetAnswers()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var lanHost = Task.Run(() =>
            {
                using var c = listener.AcceptTcpClient();
                var got = new byte[4];
                c.GetStream().ReadExactly(got);
                c.GetStream().Write("pong"u8);
                return Encoding.UTF8.GetString(got);
            });
            // SYN with sequence 1000; the SYN-ACK must acknowledge 1001, and the client's next
            // sequence is its initial one plus one.
            _lab.Send(Tcp(Ctl, 40000, "127.0.0.1", port, 1000, 0, 0x02));
            var synAck = FromLan(p => IsTcp(p, port, 40000) && Flags(p) == 0x12, "SYN-ACK");
            Assert.Equal(1001u, Ack(synAck));
            Assert.True(TcpChecksumOk(synAck));
            uint seq = Seq(synAck) + 1;
            // Four bytes of 'ping' from 1001 are acknowledged up to 1005; Text(p, 20) skips a
            // 20-byte TCP header.
            _lab.Send(Tcp(Ctl, 40000, "127.0.0.1", port, 1001, seq, 0x18, "ping"));
            FromLan(p => IsTcp(p, port, 40000) && Flags(p) == 0x10 && Ack(p) == 1005, "ACK of ping");
            Assert.Equal("ping", lanHost.Result);
            var data = FromLan(p => IsTcp(p, port, 40000) && Text(p, 20) == "pong", "pong");
            Assert.True(TcpChecksumOk(data));
            Assert.Equal(seq, Seq(data));
            // The LAN host's using block closes its socket after 'pong', so the client's FIN comes
            // at seq + 4, just past the four data bytes.
            var fin = FromLan(p => IsTcp(p, port, 40000) && Flags(p) == 0x11, "FIN");
            Assert.Equal(seq + 4, Seq(fin));
            listener.Stop();

            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 10000;
            int udpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
            _lab.Send(Udp(Ctl, 40001, "127.0.0.1", udpPort, "hello"));
            var from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal("hello", Encoding.UTF8.GetString(udp.Receive(ref from)));
            udp.Send("world"u8.ToArray(), 5, from);
            var answer = FromLan(p => p[9] == 17 && Port(p, 0) == udpPort && Port(p, 2) == 40001, "UDP answer");
            Assert.Equal("world", Text(answer, 8));
            // A packet sent to the P2P port by one that is no verified peer goes nowhere.
            string devUdp = "";
            Lab.WaitUntil(() => (devUdp = _lab.Dev.Terminals.Find(t => t.VirtualIp == _lab.Dev.VirtualIp)?.PublicEndpointStr ?? "") != "", "the client's P2P endpoint");
            // The outsider's packet goes straight to the client's P2P endpoint; the next datagram
            // read being 'relayed' shows it went nowhere.
            using (var outsider = new UdpClient()) outsider.Send(Udp(Ctl, 40001, "127.0.0.1", udpPort, "outsider"), IPEndPoint.Parse(devUdp));
            _lab.Send(Udp(Ctl, 40001, "127.0.0.1", udpPort, "relayed"));
            Assert.Equal("relayed", Encoding.UTF8.GetString(udp.Receive(ref from)));

            _lab.Send(EchoRequest(Ctl, "127.0.0.1", 0x4242, "abc"u8.ToArray()));
            // An echo reply has type 0 at byte 20 and the request's identifier at bytes 4 and 5 of
            // the ICMP header, and its whole ICMP checksum sums to zero.
            var echo = FromLan(p => p[9] == 1 && p[20] == 0 && Port(p, 4) == 0x4242, "echo reply");
            Assert.Equal("abc", Text(echo, 8));
            Assert.Equal(0, PacketHelper.CalculateChecksum(echo, 20, echo.Length - 20));
        }

        [Fact]
        public void TcpSessionReordersKeepsToThePeersWindowResendsOnDuplicateAcksAndResetsFailedConnects()
        {
            // Nothing listens on a fresh free port, so the SYN with sequence 500 is answered by
            // RST acknowledging 501.
            int closed = Lab.FreePort();
            _lab.Send(Tcp(Ctl, 40010, "127.0.0.1", closed, 500, 0, 0x02));
            var rst = FromLan(p => IsTcp(p, closed, 40010) && Flags(p) == 0x04, "RST");
            Assert.Equal(501u, Ack(rst));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var lanHost = Task.Run(() =>
            {
                using var c = listener.AcceptTcpClient();
                var got = new byte[8];
                c.GetStream().ReadExactly(got);
                c.GetStream().Write("pong"u8);
                var rest = new System.IO.StreamReader(c.GetStream()).ReadToEnd();
                c.GetStream().Write("bye"u8);
                return Encoding.UTF8.GetString(got) + rest;
            });
            _lab.Send(Tcp(Ctl, 40011, "127.0.0.1", port, 2000, 0, 0x02));
            uint seq = Seq(FromLan(p => IsTcp(p, port, 40011) && Flags(p) == 0x12, "SYN-ACK")) + 1;
            // A repeated SYN, as when its SYN-ACK is lost, gets that SYN-ACK again.
            _lab.Send(Tcp(Ctl, 40011, "127.0.0.1", port, 2000, 0, 0x02));
            Assert.Equal(seq - 1, Seq(FromLan(p => IsTcp(p, port, 40011) && Flags(p) == 0x12, "repeated SYN-ACK")));

            // 'BBBB' at 2005 arrives before 'AAAA' at 2001; the ACK stays at 2001, and once the
            // gap is filled it jumps to 2009 for all eight bytes.
            _lab.Send(Tcp(Ctl, 40011, "127.0.0.1", port, 2005, seq, 0x18, "BBBB"));
            FromLan(p => IsTcp(p, port, 40011) && Flags(p) == 0x10 && Ack(p) == 2001, "ACK that points at the gap");
            _lab.Send(Tcp(Ctl, 40011, "127.0.0.1", port, 2001, seq, 0x18, "AAAA"));
            FromLan(p => IsTcp(p, port, 40011) && Flags(p) == 0x10 && Ack(p) == 2009, "ACK of both");

            FromLan(p => IsTcp(p, port, 40011) && Text(p, 20) == "pong", "pong");
            // Six ACKs stopping at seq don't cover 'pong', so as duplicate ACKs they must make the
            // client send it again within two seconds.
            for (int i = 0; i < 6; i++) _lab.Send(Tcp(Ctl, 40011, "127.0.0.1", port, 2009, seq, 0x10));
            var resent = _lab.Ctl.Take(p => p[0] == 0x45 && IsTcp(p, port, 40011) && Text(p, 20) == "pong", 2000);
            Assert.NotNull(resent);
            Assert.Equal(seq, Seq(resent!));
            // Data in the FIN's segment is written, the FIN is acknowledged after it, and what the
            // LAN host sends before it closes still comes back.
            _lab.Send(Tcp(Ctl, 40011, "127.0.0.1", port, 2009, seq + 4, 0x19, "CCCC"));
            FromLan(p => IsTcp(p, port, 40011) && Flags(p) == 0x10 && Ack(p) == 2014, "ACK of the FIN and its data");
            Assert.Equal("AAAABBBBCCCC", lanHost.Result);
            FromLan(p => IsTcp(p, port, 40011) && Text(p, 20) == "bye", "answer after the FIN");
            FromLan(p => IsTcp(p, port, 40011) && Flags(p) == 0x11, "FIN once the LAN host closes");
            listener.Stop();

            // A peer whose SYN has no window scale and whose ACKs advertise 2800 bytes gets no more
            // than that until its next ACK, and every byte; once the LAN host has closed, the last
            // segment, left unacknowledged, is sent again.
            var bulk = new byte[10000];
            Random.Shared.NextBytes(bulk);
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = Task.Run(() => { using var c = listener.AcceptTcpClient(); c.GetStream().Write(bulk); });
            // With no window scale in the SYN, the advertised 2800 is taken as it stands.
            _lab.Send(Tcp(Ctl, 40012, "127.0.0.1", port, 3000, 0, 0x02, window: 2800));
            seq = Seq(FromLan(p => IsTcp(p, port, 40012) && Flags(p) == 0x12, "SYN-ACK")) + 1;
            _lab.Send(Tcp(Ctl, 40012, "127.0.0.1", port, 3001, seq, 0x10, window: 2800));
            var got = new System.IO.MemoryStream();
            uint acked = seq;
            byte[]? last = null;
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end;)
            {
                var p = _lab.Ctl.Take(p => p[0] == 0x45 && IsTcp(p, port, 40012), 500);
                if (p == null)
                {
                    // When half a second passes with no segment, everything received so far is
                    // acknowledged, which moves the window on.
                    if (acked != seq + got.Length) _lab.Send(Tcp(Ctl, 40012, "127.0.0.1", port, 3001, acked = seq + (uint)got.Length, 0x10, window: 2800));
                    continue;
                }
                if (Flags(p) == 0x11) break;
                Assert.Equal(seq + got.Length, Seq(p));
                // The segment's end minus the last acknowledged sequence must stay within 2800:
                // with acked = S, a segment from S + 2000 may carry 800 bytes but not 801. Payload
                // starts at byte 40, after both 20-byte headers.
                Assert.True(Seq(p) + (p.Length - 40) - acked <= 2800, "data beyond the window");
                got.Write(p, 40, p.Length - 40);
                last = p;
            }
            Assert.Equal(bulk, got.ToArray());
            // Acknowledging only up to the last segment's start leaves it outstanding, so the
            // client sends it again with PSH and ACK.
            _lab.Send(Tcp(Ctl, 40012, "127.0.0.1", port, 3001, Seq(last!), 0x10, window: 2800));
            Assert.Equal(Seq(last!), Seq(FromLan(p => IsTcp(p, port, 40012) && Flags(p) == 0x18, "the last segment sent again")));
            // The final ACK covers all data plus the FIN.
            _lab.Send(Tcp(Ctl, 40012, "127.0.0.1", port, 3001, seq + (uint)got.Length + 1, 0x10, window: 2800));
            listener.Stop();
        }
    }
}
