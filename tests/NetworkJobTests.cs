using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EZLink.Common;
using EZLink.Services;
using StandIn;
using Xunit;

namespace Tests
{
    public class NetworkJobTests
    {
        [Fact]
        public void NetworkCommandsComeBackAsEvents()
        {
            // Lab.Event dequeues and drops every event before the wanted kind, so each check below
            // sees only events raised after the one matched before it.
            using var lab = new Lab();
            var owner = lab.Client("ctl", controller: true);
            var dev = lab.Client("dev");
            Lab.Connected(owner); Lab.Connected(dev);
            // Created with an empty key; the client then joins it with JoinNetworkOpen, which
            // passes no key.
            owner.CreateNetwork("open", "");
            var open = lab.Event(owner, "CREATED");
            dev.JoinNetworkOpen(open);
            Assert.Equal(open, lab.Event(dev, "JOINED"));
            // JOINED can come before the client has reconnected into the network, so the test also
            // waits for two Terminals entries.
            Lab.WaitUntil(() => dev.IsConnected && dev.Terminals.Count == 2, "reconnect into the open network");

            owner.CreateNetwork("home", "secret");
            var id = lab.Event(owner, "CREATED");

            // The keyed network is tried three ways: without a key, with a wrong key and with the
            // right one; the first two come back as ERROR events whose server text is compared as
            // it stands.
            dev.JoinNetworkOpen(id);
            Assert.Equal("该组网需要密钥", lab.Event(dev, "ERROR"));
            dev.JoinNetwork(id, "wrong");
            Assert.Equal("密钥错误", lab.Event(dev, "ERROR"));
            dev.JoinNetwork(id, "secret");
            Assert.Equal(id, lab.Event(dev, "JOINED"));
            Lab.WaitUntil(() => dev.IsConnected && dev.Terminals.Count == 2, "reconnect into the network");

            dev.ListNetworks();
            // LIST data is a ';'-separated list of 'id,name,count' entries; the count 2 is the
            // owner plus this client.
            Assert.Contains(id + ",home,2", lab.Event(dev, "LIST").Split(';'));
            // An id that names no network gets an ERROR, while switching to the network the client
            // already joined answers SWITCHED and reconnects it.
            dev.SwitchNetwork("000000");
            Assert.Equal("组网不存在", lab.Event(dev, "ERROR"));
            dev.SwitchNetwork(id);
            Assert.Equal(id, lab.Event(dev, "SWITCHED"));
            Lab.WaitUntil(() => dev.IsConnected && dev.Terminals.Count == 2, "reconnect after switch");

            // When the owner leaves, the owner gets LEFT, the other member gets RESET with the id
            // and the server's text, and the owner's ActiveNetworkId is emptied.
            owner.LeaveNetwork(id);
            Assert.Equal(id, lab.Event(owner, "LEFT"));
            Assert.Equal(id + ":组网已解散", lab.Event(dev, "RESET"));
            Assert.Equal("", owner.ActiveNetworkId);
        }

        [Fact]
        public void MembersShowEachOtherAndOfflineWhenOneStops()
        {
            using var lab = new Lab();
            var ctl = lab.Client("ctl", controller: true);
            var dev = lab.Client("dev");
            lab.Network(ctl, dev);
            // The name comes from the client's REGISTER and may show up in TERMINALS after the
            // member itself.
            Lab.WaitUntil(() => ctl.Terminals.Any(t => t.DeviceSN == "dev" && t.DeviceName == "name-dev"), "name from REGISTER in TERMINALS");
            var seen = ctl.Terminals.Single(t => t.DeviceSN == "dev");
            Assert.Equal(("name-dev", false, "Connected", dev.VirtualIp), (seen.DeviceName, seen.IsController, seen.Status, seen.VirtualIp));
            // Seen from the managed client, the controller's peer entry carries the controller's
            // SN with '-C' appended and the IsController flag.
            Lab.WaitUntil(() => dev.Peers.TryGetValue(ctl.VirtualIp, out var p) && p.DeviceSN == "ctl-C" && p.IsController, "controller among the peers");
            Lab.WaitUntil(() => ctl.Peers.TryGetValue(dev.VirtualIp, out var p) && p.DeviceName == "name-dev", "managed client among the peers");

            // Stopping one member must turn both its Peers entry and its Terminals entry on the
            // controller to Offline.
            dev.Stop();
            Lab.WaitUntil(() => ctl.Peers[dev.VirtualIp].Status == "Offline" && ctl.Terminals.Single(t => t.DeviceSN == "dev").Status == "Offline", "offline");
        }

        [Fact]
        public void RemarkReachesTheRecord()
        {
            using var lab = new Lab();
            var ctl = lab.Client("ctl", controller: true);
            var dev = lab.Client("dev");
            lab.Network(ctl, dev);
            // The remark is set by SN on the controller but checked in the managed client's
            // Terminals, so it has passed through the server's record.
            ctl.TrySetTerminalRemark("dev", "办公室");
            Lab.WaitUntil(() => dev.Terminals.Any(t => t.DeviceSN == "dev" && t.Remark == "办公室"), "remark in TERMINALS");
        }

        [Fact]
        public void RemoteDesktopPayloadCrossesTheRelayBothWays()
        {
            using var lab = new Lab();
            var dev = lab.Client("dev");
            using var peer = lab.FakeNetwork(dev, "peer-C");
            var got = new TaskCompletionSource<(string, string)>();
            dev.OnRemoteDesktopPacket += (vip, data) => got.TrySetResult((vip, Encoding.UTF8.GetString(data)));
            // A raw IPv4 packet with protocol byte 222 from the fake's virtual IP surfaces on the
            // client as the sender's virtual IP and the bytes after the 20-byte header.
            peer.Send(Packets.Ip(peer.Vip, dev.VirtualIp, 222, Encoding.UTF8.GetBytes("frame-1")));
            Assert.True(got.Task.Wait(10000));
            Assert.Equal((peer.Vip, "frame-1"), got.Task.Result);

            dev.SendRemoteDesktopPacket(peer.Vip, Encoding.UTF8.GetBytes("frame-2"));
            // The other way, the client puts the payload in an IPv4 packet with the same protocol
            // byte, found by p[9], and its own virtual IP as source.
            var sent = peer.Packet(p => p[9] == 222, "payload from the client");
            Assert.Equal((dev.VirtualIp, "frame-2"), (Packets.Source(sent), Packets.Text(sent, 0)));
        }

        [Fact]
        public void ControllerAndManagedClientGoDirect()
        {
            using var lab = new Lab();
            var ctl = lab.Client("ctl", controller: true);
            var dev = lab.Client("dev");
            lab.Network(ctl, dev);
            Lab.WaitUntil(() => ctl.P2PConnectionCount == 1 && dev.P2PConnectionCount == 1, "P2P verified on both sides");
            Thread.Sleep(2500);
            Assert.True(ctl.Peers[dev.VirtualIp].Latency >= 0);

            var got = new TaskCompletionSource<(string, string)>();
            dev.OnRemoteDesktopPacket += (vip, data) => got.TrySetResult((vip, Encoding.UTF8.GetString(data)));
            // An unchanged relayed-packet count on the server while the payload still arrives
            // shows it went over the direct path.
            int relayed = lab.Server.RelayedPackets;
            ctl.SendRemoteDesktopPacket(dev.VirtualIp, Encoding.UTF8.GetBytes("direct"));
            Assert.True(got.Task.Wait(10000));
            Assert.Equal((ctl.VirtualIp, "direct"), got.Task.Result);
            Assert.Equal(relayed, lab.Server.RelayedPackets);
        }

        /// <summary>
        /// Runs 'ip -4 route show' for one destination and returns its trimmed output, which is
        /// empty when no such route exists.
        /// </summary>
        private static string Route(string dest)
        {
            var ip = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ip", "-4 route show " + dest) { RedirectStandardOutput = true })!;
            var shown = ip.StandardOutput.ReadToEnd().Trim();
            ip.WaitForExit();
            return shown;
        }

        [Fact]
        public void ToggleRouteAddsRouteSendsSubnetAndRemovesIt()
        {
            using var lab = new Lab();
            var ctl = lab.Client("ctl", controller: true, subnet: "192.168.77.0/24");
            var dev = lab.Client("dev");
            lab.Network(ctl, dev);
            Lab.WaitUntil(() => ctl.Peers.TryGetValue(dev.VirtualIp, out var p) && p.RouteSubnet == "192.168.77.0/24", "route subnet on the peer");

            // The first ToggleRoute adds a route to the subnet via the managed client's virtual IP
            // and records that IP as ActiveRouteGateway; the managed client learns the subnet
            // through SET_SUBNET.
            ctl.ToggleRoute(dev.VirtualIp).Wait();
            Assert.Equal(dev.VirtualIp, ctl.ActiveRouteGateway);
            Assert.StartsWith($"192.168.77.0/24 via {dev.VirtualIp}", Route("192.168.77.0/24"));
            Lab.WaitUntil(() => dev.TargetLanIp == "192.168.77.0/24", "SET_SUBNET shown on the managed client");

            // A second ToggleRoute on the same peer removes the route and clears the gateway.
            ctl.ToggleRoute(dev.VirtualIp).Wait();
            Assert.Null(ctl.ActiveRouteGateway);
            Lab.WaitUntil(() => Route("192.168.77.0/24") == "", "route deleted");
        }

        [Fact]
        public void VerifiedPeerGetsRouteSubnetAndFallsBackToRelayWhenSilent()
        {
            using var lab = new Lab();
            var ctl = lab.Client("ctl", controller: true);
            var id = lab.Network(ctl);
            // A first fake member joins with the key and is disposed; the second is then built
            // with the network id.
            using (var joining = new FakeMember(lab.Port, "dev"))
            {
                joining.Send($"JOIN_NET:{id}:k");
                joining.Text("NET_JOINED:");
            }
            using var dev = new FakeMember(lab.Port, "dev", id);
            string ctlUdp = "";
            // Each Text call reads the next TERMINALS message, so the loop goes on until the
            // controller's entry carries a public endpoint.
            while (ctlUdp == "")
            {
                ctlUdp = System.Text.Json.JsonSerializer.Deserialize(dev.Text("TERMINALS:"), EZLink.Models.NetworkServiceJsonContext.Default.ListTerminalInfo)!
                    .Single(t => t.DeviceSN == "ctl-C").PublicEndpointStr;
            }

            using var udp = new System.Net.Sockets.UdpClient(0);
            int udpPort = ((System.Net.IPEndPoint)udp.Client.LocalEndPoint!).Port;
            // REGISTER goes to the server's UDP port with the fake's virtual IP, the controller's
            // LAN IP as the LAN address and the given LAN port, in the field order shown.
            void Register(int lanPort) => udp.Send(Encoding.UTF8.GetBytes($"REGISTER:{dev.Vip}:{ctl.LocalIp}:{lanPort}:dev:dev::0:1.0.0"), System.Net.IPEndPoint.Parse($"127.0.0.1:{lab.Port}"));
            // Collects every datagram that arrives until one second passes with none, when Receive
            // throws SocketException.
            System.Collections.Generic.List<string> Answers()
            {
                udp.Client.ReceiveTimeout = 1000;
                var answers = new System.Collections.Generic.List<string>();
                try { for (var from = new System.Net.IPEndPoint(0, 0); ;) answers.Add(Encoding.UTF8.GetString(udp.Receive(ref from))); }
                catch (System.Net.Sockets.SocketException) { }
                return answers;
            }
            Register(udpPort);
            Lab.WaitUntil(() => ctl.Peers.TryGetValue(dev.Vip, out var p) && p.PublicEndpoint != null, "the peer's endpoint from PEER");
            udp.Send(Encoding.UTF8.GetBytes("PUNCH_ACK:" + dev.Vip), System.Net.IPEndPoint.Parse(ctlUdp));
            Lab.WaitUntil(() => ctl.Peers[dev.Vip].IsP2PVerified, "P2P verified");
            // Drains what the controller has sent so far, so the next Answers sees only replies to
            // the PUNCH below.
            Answers();
            // An acknowledgement from an address the server doesn't give for the peer moves nothing.
            using (var outsider = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.2"), 0)))
                outsider.Send(Encoding.UTF8.GetBytes("PUNCH_ACK:" + dev.Vip), System.Net.IPEndPoint.Parse(ctlUdp));
            // A verified client answers a PUNCH with PUNCH_ACK alone, so two verified peers don't punch each other forever.
            udp.Send(Encoding.UTF8.GetBytes("PUNCH:" + dev.Vip), System.Net.IPEndPoint.Parse(ctlUdp));
            var answers = Answers();
            Assert.Contains("PUNCH_ACK:" + ctl.VirtualIp, answers);
            Assert.DoesNotContain(answers, a => a.StartsWith("PUNCH:"));
            Assert.Equal(udpPort, ctl.Peers[dev.Vip].P2PVerifiedEndpoint.Port);
            // Verified over its public endpoint, the peer's packets from its LAN endpoint are taken too.
            var direct = new TaskCompletionSource<string>();
            ctl.OnRemoteDesktopPacket += (vip, data) => direct.TrySetResult(vip);
            // Sent to the controller's LAN IP on its P2P port, not to the public endpoint it was
            // verified on.
            udp.Send(Packets.Ip(dev.Vip, ctl.VirtualIp, 222, new byte[] { 1 }), new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ctl.LocalIp), System.Net.IPEndPoint.Parse(ctlUdp).Port));
            Assert.True(direct.Task.Wait(5000));
            // A subnet set after verification still reaches the verified peer with its next PEER.
            ctl.ControllerTargetSubnet = "192.168.77.0/24";
            // Registering again, with LAN port 1, is what brings the next PEER that carries the
            // new subnet.
            Register(1);
            Lab.WaitUntil(() => ctl.Peers[dev.Vip].RouteSubnet == "192.168.77.0/24", "route subnet on the verified peer");
            // The direct path is silent while the peer goes on sending by relay.
            Lab.WaitUntil(() => { dev.Send(Packets.Ip(dev.Vip, ctl.VirtualIp, 222, new byte[] { 1 })); Thread.Sleep(200); return !ctl.Peers[dev.Vip].IsP2PVerified; },
                "the P2P heartbeat dropping the silent peer back to relay");
        }

        [Fact]
        public void UpdateCheckReadsTheService()
        {
            int port = Lab.FreePort();
            var service = new VersionCheckService("2.1.0", new[] { "新功能", "" });
            service.Start(port);
            // The URL and edition are process-wide, so both are put back in finally whatever the
            // asserts do.
            var oldUrl = GlobalVariable.VersionCheckUrl;
            GlobalVariable.VersionCheckUrl = $"http://127.0.0.1:{port}/api/version/check";
            try
            {
                var updates = new UpdateService();
                var newer = updates.CheckUpdateAsync("2.0.9").Result;
                Assert.True(newer.Success && newer.HasUpdate);
                Assert.Equal(("2.1.0", $"http://127.0.0.1:{port}/download/EZLink.zip"), (newer.LatestVersion, newer.DownloadUrl));
                Assert.Equal(new[] { "新功能" }, newer.Changes);

                var current = updates.CheckUpdateAsync("2.1.0").Result;
                Assert.True(current.Success && !current.HasUpdate);
                Assert.False(updates.CheckUpdateAsync("not-a-version").Result.Success);

                GlobalVariable.CurrentVersion = AppVersionType.Enterprise;
                Assert.EndsWith("/download/EZLink-Enterprise.zip", updates.CheckUpdateAsync("1.0").Result.DownloadUrl);
                // With the service stopped the request fails, which shows as Success false.
                service.Stop();
                Assert.False(updates.CheckUpdateAsync("1.0").Result.Success);
            }
            finally
            {
                GlobalVariable.CurrentVersion = AppVersionType.Standard;
                GlobalVariable.VersionCheckUrl = oldUrl;
                service.Stop();
            }
        }
    }
}
