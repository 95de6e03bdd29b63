/*
 * Exercises the controller's virtual adapter on a host that exposes interfaces under
 * /sys/class/net. The first test starts a controller VpnService, checks the interface address and
 * MTU, and writes an ICMP echo request into the adapter. It then waits for the host kernel's echo
 * reply to come back through OnPacketCaptured, restarts the service with a second address and
 * checks that Stop removes the interface. The second test sends an echo request from a FakeMember
 * through the Lab relay and expects the reply to travel back the same way.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using EZLink.Services;
using Xunit;

namespace Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Collects the IPv4 unicast addresses of every interface with exactly this name, so a
        /// missing interface gives an empty array rather than an error.
        /// </summary>
        private static string[] Addresses(string name) =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Name == name)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).ToArray();

        [Fact]
        public void AdapterComesUpCarriesPacketsAndGoes()
        {
            var vpn = new VpnService(isController: true);
            var replies = new BlockingCollection<byte[]>();
            // The filter relies on a 20-byte IPv4 header (0x45), protocol 1 (ICMP) and ICMP type 0
            // (echo reply) at byte 20. The 28-byte minimum is that header plus the 8-byte ICMP
            // header, so the index reads below stay in range.
            vpn.OnPacketCaptured += p => { if (p.Length >= 28 && p[0] == 0x45 && p[9] == 1 && p[20] == 0) replies.Add(p); };
            vpn.Start("10.8.0.7", "255.255.255.0").Wait();
            try
            {
                Assert.Equal(new[] { "10.8.0.7" }, Addresses("EZLinkCtrlAdapt"));
                Assert.Equal("1420", System.IO.File.ReadAllText("/sys/class/net/EZLinkCtrlAdapt/mtu").Trim());

                vpn.WritePacket(Packets.EchoRequest("10.8.0.9", "10.8.0.7", 0x1234, new byte[] { 1, 2, 3 }));
                Assert.True(replies.TryTake(out var reply, 5000));
                Assert.Equal(new byte[] { 10, 8, 0, 7, 10, 8, 0, 9 }, reply[12..20]);
                // Bytes 24 and 25 are the ICMP identifier, which the reply must echo unchanged as
                // 0x12 0x34.
                Assert.Equal(new byte[] { 0x12, 0x34 }, reply[24..26]);

                // A second Start on a running service must replace the address, not add one,
                // because the check expects exactly one address.
                vpn.Start("10.8.0.8", "255.255.255.0").Wait();
                Assert.Equal(new[] { "10.8.0.8" }, Addresses("EZLinkCtrlAdapt"));
            }
            finally
            {
                vpn.Stop();
            }
            // These checks sit after the finally block, so they run only when the body passed and
            // Stop has already returned.
            Assert.Empty(Addresses("EZLinkCtrlAdapt"));
            Assert.DoesNotContain(NetworkInterface.GetAllNetworkInterfaces(), n => n.Name == "EZLinkCtrlAdapt");
        }

        [Fact]
        public void RelayedPacketReachesTheAdapterAndTheAnswerGoesBack()
        {
            using var lab = new Lab();
            var dev = lab.Client("dev");
            using var peer = lab.FakeNetwork(dev, "peer-C");
            // Waiting for the VIP on the adapter comes first; an echo request sent earlier could
            // reach an interface that does not yet own the address.
            Lab.WaitUntil(() => Addresses("EZLinkAdapter").Contains(dev.VirtualIp), "adapter with the VIP");
            peer.Send(Packets.EchoRequest(peer.Vip, dev.VirtualIp, 0x77, new byte[] { 9, 9 }));
            // Replies are matched as ICMP echo replies whose Packets.Port value at 4 equals the
            // 0x77 sent in the request.
            var reply = peer.Packet(p => p[9] == 1 && p[20] == 0 && Packets.Port(p, 4) == 0x77, "echo reply from the adapter's kernel");
            Assert.Equal((dev.VirtualIp, peer.Vip), (Packets.Source(reply), Packets.Dest(reply)));
        }
    }
}
