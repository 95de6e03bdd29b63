/*
 * Stand-in for the coordination and relay server. TCP and UDP share one port. A client opens with
 * the line HELLO:<sn>:<networkId> and gets IP:<vip> or ERROR:<text>; after that every message
 * both ways is a frame (4-byte little-endian length, then the payload). Networks hand out VIPs
 * from 10.8.0.2 upward, kept per device SN; a device with no network is alone in the lobby. UDP
 * REGISTER datagrams give each member's public endpoint, which the others learn through PEER.
 * IPv4 frames are relayed to the connected member of the sender's network that owns the
 * destination VIP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using EZLink.Models;

namespace StandIn
{
    public class RelayServer
    {
        private class Network
        {
            public string Id = "", Name = "", Key = "", OwnerSn = "";
            public readonly Dictionary<string, Member> Members = new Dictionary<string, Member>();
        }

        private class Member
        {
            public TerminalInfo Info = new TerminalInfo { Status = "Offline" };
            public string LanIp = "", TargetSubnet = "", Version = "";
            public IPEndPoint? Udp;
        }

        private class Session
        {
            public TcpClient Client;
            public string Sn = "";
            public Network Net;
            public readonly Channel<byte[]> Outbox = Channel.CreateUnbounded<byte[]>();

            public void Send(string text) => Send(Encoding.UTF8.GetBytes(text));

            public void Send(byte[] payload)
            {
                var frame = new byte[4 + payload.Length];
                BitConverter.TryWriteBytes(frame.AsSpan(0, 4), payload.Length);
                payload.CopyTo(frame, 4);
                Outbox.Writer.TryWrite(frame);
            }
        }

        private readonly object _gate = new object();
        private readonly Network _lobby = new Network();
        private readonly Dictionary<string, Network> _networks = new Dictionary<string, Network>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private TcpListener _listener;
        private UdpClient _udp;

        /// <summary>
        /// Sends every network its TERMINALS again every 30 s, the sign of life that keeps quiet
        /// members among a client's peers.
        /// </summary>
        private Timer _refresh;

        /// <summary>IPv4 frames relayed so far.</summary>
        public int RelayedPackets;

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            _ = Task.Run(AcceptLoop);
            _ = Task.Run(UdpLoop);
            _refresh = new Timer(_ => { lock (_gate) foreach (var net in _networks.Values) SendTerminals(net); }, null, 30000, 30000);
        }

        public void Stop()
        {
            _refresh.Dispose();
            _listener.Stop();
            _udp.Close();
            lock (_gate)
            {
                foreach (var s in _sessions.Values) s.Client.Close();
            }
        }

        private static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            Session? session = null;
            try
            {
                var stream = client.GetStream();
                var hello = await ReadLine(stream);
                var parts = hello.Split(':');
                if (parts.Length < 3 || parts[0] != "HELLO") { client.Close(); return; }
                var error = Admit(client, parts[1], parts[2], out session);
                if (error != null)
                {
                    Log($"HELLO {parts[1]} network '{parts[2]}' refused: {error}");
                    var line = Encoding.UTF8.GetBytes($"ERROR:{error}\n");
                    await stream.WriteAsync(line);
                    client.Close();
                    return;
                }
                _ = Task.Run(() => WriteLoop(session, stream));

                var lenBuf = new byte[4];
                while (true)
                {
                    await stream.ReadExactlyAsync(lenBuf);
                    var payload = new byte[BitConverter.ToInt32(lenBuf, 0)];
                    await stream.ReadExactlyAsync(payload);
                    lock (_gate) Handle(session, payload);
                }
            }
            catch (Exception) { }
            finally
            {
                client.Close();
                if (session != null) lock (_gate) Drop(session);
            }
        }

        private static async Task<string> ReadLine(NetworkStream stream)
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (await stream.ReadAsync(one) == 1 && one[0] != '\n' && bytes.Count < 256) bytes.Add(one[0]);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static async Task WriteLoop(Session session, NetworkStream stream)
        {
            try
            {
                await foreach (var frame in session.Outbox.Reader.ReadAllAsync()) await stream.WriteAsync(frame);
            }
            catch (Exception) { session.Client.Close(); }
        }

        /// <summary>
        /// Answers HELLO: finds the network, checks membership, replaces an older session of the
        /// same SN and sends IP:&lt;vip&gt; as a plain line ahead of the frames.
        /// </summary>
        private string? Admit(TcpClient client, string sn, string networkId, out Session? session)
        {
            session = null;
            lock (_gate)
            {
                var net = _lobby;
                if (networkId != "" && NotMember(sn, networkId, out net) is string refused) return refused;
                if (_sessions.TryGetValue(sn, out var old))
                {
                    Drop(old);
                    old.Client.Close();
                }
                session = new Session { Client = client, Sn = sn, Net = net };
                _sessions[sn] = session;
                var member = Enter(session, net, null);
                session.Outbox.Writer.TryWrite(Encoding.UTF8.GetBytes($"IP:{member.Info.VirtualIp}\n"));
                Log($"HELLO {sn} network '{networkId}' -> {member.Info.VirtualIp}");
                SendTerminals(net);
                return null;
            }
        }

        /// <summary>
        /// Makes the session a connected member of net, giving it the lowest free VIP there the
        /// first time; the record it came from, if any, lends its name, role and endpoints.
        /// </summary>
        private Member Enter(Session session, Network net, Member? from)
        {
            if (!net.Members.TryGetValue(session.Sn, out var member)) member = AddMember(net, session.Sn);
            if (from != null)
            {
                member.Info.DeviceName = from.Info.DeviceName;
                member.Info.IsController = from.Info.IsController;
                member.Info.PublicEndpointStr = from.Info.PublicEndpointStr;
                member.Info.LocalEndpointStr = from.Info.LocalEndpointStr;
                member.LanIp = from.LanIp; member.TargetSubnet = from.TargetSubnet; member.Version = from.Version; member.Udp = from.Udp;
            }
            session.Net = net;
            member.Info.Status = "Connected";
            member.Info.ConnectedAt = member.Info.LastSeen = DateTime.UtcNow;
            return member;
        }

        private static Member AddMember(Network net, string sn)
        {
            int host = 2;
            while (net.Members.Values.Any(m => m.Info.VirtualIp == $"10.8.0.{host}")) host++;
            var member = new Member();
            member.Info.DeviceSN = sn;
            member.Info.VirtualIp = $"10.8.0.{host}";
            net.Members[sn] = member;
            return member;
        }

        /// <summary>
        /// The session's connection to its network ends: it shows Offline there and the others
        /// get PEER_OFFLINE and fresh TERMINALS.
        /// </summary>
        private void Drop(Session session)
        {
            session.Outbox.Writer.TryComplete();
            if (!_sessions.TryGetValue(session.Sn, out var current) || current != session) return;
            _sessions.Remove(session.Sn);
            Leave(session, session.Net);
        }

        private void Leave(Session session, Network net)
        {
            if (!net.Members.TryGetValue(session.Sn, out var member) || member.Info.Status != "Connected") return;
            member.Info.Status = "Offline";
            member.Info.LastSeen = DateTime.UtcNow;
            member.Udp = null;
            Log($"{session.Sn} ({member.Info.VirtualIp}) went offline in network '{net.Id}'");
            if (net == _lobby) return;
            foreach (var other in Connected(net)) other.Send($"PEER_OFFLINE:{member.Info.VirtualIp}");
            SendTerminals(net);
        }

        /// <summary>
        /// Moves a session to another network without a new HELLO; a changed VIP is sent as
        /// IP:&lt;vip&gt; so the client moves its adapter.
        /// </summary>
        private void Move(Session session, Network to)
        {
            var fromNet = session.Net;
            fromNet.Members.TryGetValue(session.Sn, out var from);
            var member = Enter(session, to, from);
            Leave(session, fromNet);
            if (from == null || from.Info.VirtualIp != member.Info.VirtualIp) session.Send($"IP:{member.Info.VirtualIp}\n");
        }

        /// <summary>Why the device may not use the network (there is none, or it is no member), or null.</summary>
        private string? NotMember(string sn, string id, out Network net)
        {
            if (!_networks.TryGetValue(id, out net)) return "组网不存在";
            return net.Members.ContainsKey(sn) ? null : "不是该组网成员";
        }

        private IEnumerable<Session> Connected(Network net) => _sessions.Values.Where(s => s.Net == net);

        private void SendTerminals(Network net)
        {
            if (net == _lobby) return;
            var list = net.Members.Values.Select(m => m.Info).ToList();
            var frame = "TERMINALS:" + JsonSerializer.Serialize(list, NetworkServiceJsonContext.Default.ListTerminalInfo);
            foreach (var s in Connected(net)) s.Send(frame);
        }

        private static string Peer(Member m) =>
            $"PEER:{m.Info.VirtualIp}:{m.Udp!.Address}:{m.Udp.Port}:{m.Info.DeviceName}:{m.Info.DeviceSN}:" +
            $"LAN={m.Info.LocalEndpointStr}:{(m.Info.IsController ? "1" : "0")}:STATUS={m.Info.Status}:TIME={m.Info.ConnectedAt.ToLocalTime().Ticks}";

        private void Handle(Session s, byte[] payload)
        {
            string text = payload.Length < 1024 ? Encoding.UTF8.GetString(payload) : "";
            var member = s.Net.Members[s.Sn];
            member.Info.LastSeen = DateTime.UtcNow;
            if (text.StartsWith("REGISTER:")) Register(s, member, text.Split(':'));
            else if (text == "PING") s.Send("PONG");
            else if (text.StartsWith("CREATE_NET:")) CreateNetwork(s, text.Substring(11).Split(':', 2));
            else if (text.StartsWith("JOIN_NET_OPEN:")) Join(s, text.Substring(14), null);
            else if (text.StartsWith("JOIN_NET:")) { var a = text.Substring(9).Split(':', 2); Join(s, a[0], a.Length > 1 ? a[1] : ""); }
            else if (text.StartsWith("SWITCH_NET:")) Switch(s, text.Substring(11));
            else if (text.StartsWith("LEAVE_NET:")) LeaveNetwork(s, text.Substring(10));
            else if (text == "LIST_NETS") ListNetworks(s);
            else if (text.StartsWith("SET_REMARK:")) SetRemark(s, text.TrimEnd('\n').Split(':', 4));
            else if (payload.Length >= 20 && (payload[0] & 0xF0) == 0x40) Relay(s, payload);
        }

        private void Register(Session s, Member member, string[] parts)
        {
            if (parts.Length < 9) return;
            string Record() => $"{member.Info.DeviceName}|{member.LanIp}|{member.TargetSubnet}|{member.Info.IsController}|{member.Version}";
            string before = Record();
            member.Info.DeviceName = parts[4];
            member.LanIp = parts[2];
            member.TargetSubnet = parts[6];
            member.Info.IsController = parts[7] == "1";
            member.Version = string.Join(":", parts.Skip(8));
            if (before == Record()) return;
            Log($"REGISTER {s.Sn} ({member.Info.VirtualIp}) name={parts[4]} lan={parts[2]} subnet={parts[6]} controller={parts[7]} version={member.Version}");
            SendTerminals(s.Net);
        }

        private async Task UdpLoop()
        {
            while (true)
            {
                UdpReceiveResult datagram;
                try { datagram = await _udp.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                var parts = Encoding.UTF8.GetString(datagram.Buffer).Split(':');
                if (parts.Length < 9 || parts[0] != "REGISTER") continue;
                lock (_gate) RegisterEndpoint(parts[5], datagram.RemoteEndPoint, $"{parts[2]}:{parts[3]}");
            }
        }

        /// <summary>
        /// Records where the member's UDP socket is seen from. A new or changed endpoint goes to
        /// the other members as PEER, brings the member theirs, and everyone fresh TERMINALS.
        /// </summary>
        private void RegisterEndpoint(string sn, IPEndPoint remote, string local)
        {
            if (!_sessions.TryGetValue(sn, out var s) || !s.Net.Members.TryGetValue(sn, out var member)) return;
            bool changed = !remote.Equals(member.Udp) || member.Info.LocalEndpointStr != local;
            member.Udp = remote;
            member.Info.PublicEndpointStr = remote.ToString();
            member.Info.LocalEndpointStr = local;
            member.Info.LastSeen = DateTime.UtcNow;
            if (s.Net == _lobby || !changed) return;
            foreach (var other in Connected(s.Net).Where(o => o != s))
            {
                other.Send(Peer(member));
                var otherMember = s.Net.Members[other.Sn];
                if (otherMember.Udp != null) s.Send(Peer(otherMember));
            }
            Log($"UDP {sn} ({member.Info.VirtualIp}) public {remote} local {local}");
            SendTerminals(s.Net);
        }

        private void CreateNetwork(Session s, string[] nameAndKey)
        {
            string id;
            do id = Random.Shared.Next(100000, 1000000).ToString(); while (_networks.ContainsKey(id));
            var net = new Network { Id = id, Name = nameAndKey[0], Key = nameAndKey.Length > 1 ? nameAndKey[1] : "", OwnerSn = s.Sn };
            _networks[id] = net;
            Move(s, net);
            Log($"{s.Sn} created network {id} '{net.Name}'");
            s.Send($"NET_CREATED:{id}");
            SendTerminals(net);
        }

        private void Join(Session s, string id, string? key)
        {
            if (!_networks.TryGetValue(id, out var net)) { s.Send("NET_ERROR:组网不存在"); return; }
            if (key == null && net.Key != "") { s.Send("NET_ERROR:该组网需要密钥"); return; }
            if (key != null && key != net.Key) { s.Send("NET_ERROR:密钥错误"); return; }
            if (!net.Members.ContainsKey(s.Sn))
            {
                var member = AddMember(net, s.Sn);
                Log($"{s.Sn} joined network {id} as {member.Info.VirtualIp}");
                SendTerminals(net);
            }
            s.Send($"NET_JOINED:{id}");
        }

        private void Switch(Session s, string id)
        {
            if (NotMember(s.Sn, id, out _) is string refused) s.Send("NET_ERROR:" + refused);
            else s.Send($"NET_SWITCHED:{id}");
        }

        /// <summary>
        /// The member leaves the network (and, if it was there, goes to the lobby). When the owner
        /// leaves, the network is dissolved and its other connected members get NET_RESET.
        /// </summary>
        private void LeaveNetwork(Session s, string id)
        {
            if (NotMember(s.Sn, id, out var net) is string refused) { s.Send("NET_ERROR:" + refused); return; }
            if (s.Net == net) Move(s, _lobby);
            net.Members.Remove(s.Sn);
            if (net.OwnerSn == s.Sn)
            {
                _networks.Remove(id);
                foreach (var other in Connected(net)) other.Send($"NET_RESET:{id}:组网已解散");
                Log($"{s.Sn} dissolved network {id}");
            }
            else
            {
                Log($"{s.Sn} left network {id}");
                SendTerminals(net);
            }
            s.Send($"NET_LEFT:{id}");
        }

        private void ListNetworks(Session s)
        {
            var mine = _networks.Values.Where(n => n.Members.ContainsKey(s.Sn))
                .Select(n => $"{n.Id},{n.Name},{Connected(n).Count()}");
            s.Send("NETS:" + string.Join(";", mine));
        }

        private void SetRemark(Session s, string[] parts)
        {
            if (parts.Length < 4 || !_networks.TryGetValue(parts[1], out var net) || !net.Members.ContainsKey(s.Sn)
                || !net.Members.TryGetValue(parts[2], out var target))
            {
                s.Send("NET_ERROR:终端不存在");
                return;
            }
            target.Info.Remark = parts[3];
            Log($"{s.Sn} set remark of {parts[2]} in {parts[1]}: {parts[3]}");
            SendTerminals(net);
        }

        private void Relay(Session s, byte[] packet)
        {
            if (s.Net == _lobby) return;
            var dest = $"{packet[16]}.{packet[17]}.{packet[18]}.{packet[19]}";
            var target = Connected(s.Net).FirstOrDefault(o => o.Net.Members[o.Sn].Info.VirtualIp == dest);
            if (target == null) return;
            target.Send(packet);
            RelayedPackets++;
        }
    }
}
