/*
 * Checks a client's connection life cycle against the Lab relay server. One test connects,
 * reconnects after the server is replaced on the same port, creates a network and sees its own
 * registration listed. The other joins a network that does not exist and expects a RESET event and
 * no connection.
 */
using System.Linq;
using EZLink.Services;
using Xunit;

namespace Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectsReconnectsAfterServerReturnsAndRegisters()
        {
            using var lab = new Lab();
            var client = lab.Client("dev1");
            Lab.Connected(client);
            Assert.Equal(("10.8.0.2", "已连接"), (client.VirtualIp, client.ConnectionStatus));

            lab.Server.Stop();
            Lab.WaitUntil(() => !client.IsConnected, "disconnect");
            // A new server object on the same port: the client must find it again without being
            // told.
            lab.Server = new StandIn.RelayServer();
            lab.Server.Start(lab.Port);
            Lab.Connected(client);

            client.CreateNetwork("home", "k");
            // The CREATED event carries the new network id, which the client must also adopt as
            // its active network.
            var id = lab.Event(client, "CREATED");
            Assert.Equal(id, client.ActiveNetworkId);
            Lab.WaitUntil(() => client.Terminals.Any(t => t.DeviceSN == "dev1" && t.DeviceName == "name-dev1" && t.Status == "Connected"), "own REGISTER in TERMINALS");

            client.Stop();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void UnknownNetworkAtHelloRaisesReset()
        {
            using var lab = new Lab();
            var client = lab.Client("dev1", network: "424242");
            Assert.Contains("不存在", lab.Event(client, "RESET"));
            Assert.False(client.IsConnected);
        }
    }
}
