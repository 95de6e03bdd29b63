using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EZLink.Services;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The server stand-in on a free port of 127.0.0.1 and clients started against it the way the
    /// start starts them; all are stopped on Dispose.
    /// </summary>
    public sealed class Lab : IDisposable
    {
        public readonly int Port = FreePort();
        public RelayServer Server = new RelayServer();
        private readonly List<NetworkService> _clients = new List<NetworkService>();
        public readonly ConcurrentDictionary<NetworkService, ConcurrentQueue<string>> Events = new();

        private static Lab? _current;

        public Lab()
        {
            _current = this;
            Server.Start(Port);
        }

        public NetworkService Client(string sn, bool controller = false, string network = "", string subnet = "")
        {
            var client = new NetworkService { DeviceSN = sn, DeviceName = "name-" + sn, IsController = controller, ActiveNetworkId = network, ControllerTargetSubnet = subnet };
            var events = Events[client] = new ConcurrentQueue<string>();
            client.OnNetworkEvent += (kind, data) => events.Enqueue(kind + ":" + data);
            _clients.Add(client);
            client.Start("127.0.0.1", Port);
            return client;
        }

        /// <summary>Waits for the client's next network event of this kind and returns its data.</summary>
        public string Event(NetworkService client, string kind)
        {
            string? found = null;
            WaitUntil(() => Events[client].TryDequeue(out var e) && e.StartsWith(kind + ":") && (found = e.Substring(kind.Length + 1)) != null, $"event {kind}");
            return found!;
        }

        /// <summary>
        /// The first client creates a network, the others join it with its key and reconnect into
        /// it; returns when every member shows all of them in Terminals.
        /// </summary>
        public string Network(params NetworkService[] members)
        {
            foreach (var member in members) Connected(member);
            members[0].CreateNetwork("lab", "k");
            var id = Event(members[0], "CREATED");
            foreach (var member in members.Skip(1))
            {
                member.JoinNetwork(id, "k");
                Event(member, "JOINED");
            }
            WaitUntil(() => members.All(m => m.IsConnected && m.ActiveNetworkId == id && m.Terminals.Count(t => t.Status == "Connected") == members.Length), "members in the network");
            return id;
        }

        /// <summary>
        /// A hand-made member creates a network and the client joins it; returns when the client
        /// is connected there with both in Terminals.
        /// </summary>
        public FakeMember FakeNetwork(NetworkService client, string sn)
        {
            Connected(client);
            var fake = new FakeMember(Port, sn);
            fake.Send("CREATE_NET:lab:k");
            var id = fake.Text("NET_CREATED:");
            client.JoinNetwork(id, "k");
            WaitUntil(() => client.IsConnected && client.ActiveNetworkId == id && client.Terminals.Count == 2, "client in the fake's network");
            return fake;
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    var logs = _current?._clients.Select(c => c.DeviceSN + ":\n" + string.Join("\n", c.RecentLogs.Select(l => $"{l.Time} [{l.Type}] {l.Message}")));
                    Assert.Fail("timed out waiting for " + what + "\n" + string.Join("\n", logs ?? new string[0]));
                }
                Thread.Sleep(50);
            }
        }

        public static void Connected(NetworkService client) => WaitUntil(() => client.IsConnected && client.VirtualIp != "0.0.0.0", "connection");

        public static int FreePort()
        {
            while (true)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                try { new UdpClient(port).Close(); return port; }
                catch (SocketException) { }
                finally { tcp.Stop(); }
            }
        }

        public void Dispose()
        {
            // A client stopped while it reconnects or brings its adapter up keeps the adapter, so
            // each is let settle first.
            var end = DateTime.Now.AddSeconds(10);
            while (_clients.Any(c => c.IsRunning && !c.IsConnected) && DateTime.Now < end) Thread.Sleep(50);
            Thread.Sleep(1500);
            foreach (var client in _clients) client.Stop();
            Server.Stop();
        }
    }
}
