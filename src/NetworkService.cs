/*
 * Runs the client side of a virtual network: it keeps one TCP session to a relay server, assigns
 * this machine the virtual IP the server hands out, and moves IPv4 packets between a local tunnel
 * adapter (VpnService) and peers. ConnectionLoop drives ConnectAsync, which does a line-based
 * handshake and then starts the receive, send, stats, keep-alive, UDP hole-punching and latency
 * loops, all bound to one CancellationTokenSource. Outgoing packets flow through
 * SendPacketToServer, which sends directly over UDP to a P2P-verified peer or otherwise queues
 * length-prefixed frames for ProcessOutgoingLoopAsync. Incoming frames are either text control
 * messages that update Peers, routes and network membership, or packets that are proxied to the
 * real network (managed side) or written to the adapter. DisconnectAsync and CleanupResources tear
 * the session down so the loop can reconnect, optionally keeping the adapter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using EZLink.Common;
using EZLink.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EZLink.Services
{
    /// <summary>
    /// One entry of the rolling log kept by AddLog: Time is a HH:mm:ss string, Type is the category
    /// AddLog derived from the message's tag, and Message is the text with that tag removed.
    /// </summary>
    public struct LogEntry
    {
        public string Time { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }

    }
    /// <summary>
    /// Holds the state of one server session at a time; fields such as _client, _stream, _p2pClient
    /// and _cts are replaced on each ConnectAsync and nulled by CleanupResources, while Peers,
    /// routes and counters are reset by ClearState.
    /// </summary>
    public class NetworkService
    {
        /// <summary>
        /// Capped at 200 entries by AddLog, which enqueues first and then dequeues from the front
        /// while Count exceeds 200, so the oldest entries are the ones dropped.
        /// </summary>
        public ConcurrentQueue<LogEntry> RecentLogs { get; } = new ConcurrentQueue<LogEntry>();
        public event Action<LogEntry> OnLogEntryAdded;
        /// <summary>
        /// DisconnectAsync compares against this initial text to decide whether there is anything
        /// to tear down, so the literal here and the one it assigns in DisconnectAsync must stay
        /// identical.
        /// </summary>
        public string ConnectionStatus { get; private set; } = "未连接";
        public bool IsConnected { get; private set; }
        /// <summary>
        /// True from Start until Stop or StopAsync; ConnectionLoop keeps retrying only while this
        /// holds.
        /// </summary>
        public bool IsRunning => _shouldRun;
        public string VirtualIp { get; private set; } = "0.0.0.0";
        public string LocalIp { get; private set; } = "Unknown";
        /// <summary>
        /// Frames waiting for the server TCP stream; one reader (ProcessOutgoingLoopAsync) and many
        /// writers. Bounded at 8192 with DropOldest, so when the writer falls behind the oldest
        /// queued frames are discarded instead of blocking callers like SendPacketToServer.
        /// </summary>
        private Channel<byte[]> _outgoingChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8192) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false });
        /// <summary>
        /// Set on the managed side from a SET_SUBNET message, received either over the server
        /// stream, the P2P socket or a relayed protocol-253 packet.
        /// </summary>
        public string TargetLanIp { get; set; } = "";
        public string TargetGateway { get; set; } = "";
        /// <summary>
        /// Sent in the TCP REGISTER line and, on the controller, copied into each peer's
        /// RouteSubnet by HandlePeerMessage so ToggleRoute knows which subnet to route.
        /// </summary>
        public string ControllerTargetSubnet { get; set; } = "";
        public bool IsController { get; set; } = false;
        public string DeviceName { get; set; } = "";
        public string ActiveNetworkId { get; set; } = "";

        /// <summary>
        /// Shared across instances with _lastUserCheck; GetInteractiveUserName serves this value
        /// for 10 seconds after it was set.
        /// </summary>
        private static string _cachedInteractiveUser = null;
        private static DateTime _lastUserCheck = DateTime.MinValue;

        /// <summary>
        /// Resolves the name of the user at the console in three tiers: the WTS session of the
        /// active console, then the UserName of Win32_ComputerSystem via WMI, then the account
        /// running this process. Every tier that succeeds stores its result and the time, so
        /// repeated AppVersion reads within 10 seconds cost nothing.
        /// </summary>
        private static string GetInteractiveUserName()
        {
            // A cached empty or null value is not reused; the lookup then runs again on every
            // call.
            if ((DateTime.Now - _lastUserCheck).TotalSeconds < 10 && !string.IsNullOrEmpty(_cachedInteractiveUser))
            {
                return _cachedInteractiveUser;
            }

            // 1. Try WTS API (More reliable for Active Console Session)
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                // When the API returns its all-ones value there is no console session to query,
                // and the code goes straight to the WMI tier.
                if (sessionId != 0xFFFFFFFF)
                {
                    IntPtr buffer = IntPtr.Zero;
                    uint bytesReturned = 0;
                    // WTS_INFO_CLASS.WTSUserName is 5
                    if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, 5, out buffer, out bytesReturned))
                    {
                        string user = Marshal.PtrToStringUni(buffer);
                        // The native buffer is released right after its text has been copied into
                        // a managed string, so the string does not depend on it.
                        WTSFreeMemory(buffer);
                        if (!string.IsNullOrEmpty(user))
                        {
                            _cachedInteractiveUser = user;
                            _lastUserCheck = DateTime.Now;
                            return user;
                        }
                    }
                }
            }
            catch { }

            // 2. Fallback to Win32_ComputerSystem
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                {
                    using (var collection = searcher.Get())
                    {
                        foreach (var item in collection)
                        {
                            var userName = item["UserName"] as string;
                            if (!string.IsNullOrEmpty(userName))
                            {
                                var parts = userName.Split('\\');
                                var result = parts.Length > 1 ? parts[1] : userName;
                                _cachedInteractiveUser = result;
                                _lastUserCheck = DateTime.Now;
                                return result;
                            }
                        }
                    }
                }
            }
            catch { }

            // 3. Final fallback to process user
            _cachedInteractiveUser = Environment.UserName;
            _lastUserCheck = DateTime.Now;
            return _cachedInteractiveUser;
        }

        /// <summary>
        /// Native entry points used by AppVersion for the screen size and by GetInteractiveUserName
        /// for the console session's user.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, int wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Built fresh on each read and embedded in every REGISTER line. On the managed side it
        /// becomes version, then user, then resolution, joined by '|', e.g. "v|user|1920x1080"; the
        /// controller sends the plain controller version. Each extra part is appended only if it
        /// was obtained, and any exception leaves whatever was built so far.
        /// </summary>
        public string AppVersion
        {
            get
            {
                string v = !IsController ? GlobalVariable.ManagedVer : GlobalVariable.ControllerVer;
                
                try
                {
                    if (!IsController)
                    {
                        string user = GetInteractiveUserName();
                        if (!string.IsNullOrEmpty(user))
                        {
                            v += $"|{user}";
                        }

                        try
                        {
                            int w = GetSystemMetrics(0); // SM_CXSCREEN
                            int h = GetSystemMetrics(1); // SM_CYSCREEN
                            // Dimensions are appended only when both calls return a positive
                            // value.
                            if (w > 0 && h > 0)
                            {
                                v += $"|{w}x{h}";
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                return v;
            }
        }

        /// <summary>
        /// Controllers read back with a "-C" suffix: a stored "ABC" is reported as "ABC-C", while
        /// "ABC-C" stays as is so the suffix is not doubled. The setter stores exactly what it is
        /// given, so toggling IsController changes what is reported without rewriting the field.
        /// </summary>
        public string DeviceSN
        {
            get => IsController && !_deviceSN.EndsWith("-C") ? _deviceSN + "-C" : _deviceSN;
            set => _deviceSN = value;
        }
        private string _deviceSN = "";
        /// <summary>
        /// Raised with a kind and payload: RESET, CREATED, JOINED, LEFT, SWITCHED, ERROR or LIST,
        /// from the handshake error path and ReceiveLoopAsync.
        /// </summary>
        public event Action<string, string> OnNetworkEvent;

        /// <summary>
        /// Keyed by the peer's virtual IP; filled by PEER and TERMINALS messages and by UDP
        /// traffic, pruned by CleanupStalePeersLoop, and emptied on disconnect or network change.
        /// </summary>
        public ConcurrentDictionary<string, TerminalInfo> Peers { get; } = new ConcurrentDictionary<string, TerminalInfo>();
        /// <summary>
        /// Replaced whole by each TERMINALS message, unlike Peers which is merged entry by entry.
        /// </summary>
        public List<TerminalInfo> Terminals { get; private set; } = new List<TerminalInfo>();

        /// <summary>
        /// Network address and mask of one added route, both packed big-endian into a uint so
        /// SendPacketToServer can match a destination with one AND and one compare.
        /// </summary>
        private struct RouteInfo
        {
            public uint NetworkAddress;
            public uint SubnetMask;
        }
        /// <summary>
        /// Keyed by the gateway peer's virtual IP, so a later route through the same gateway
        /// replaces the earlier one here.
        /// </summary>
        private ConcurrentDictionary<string, RouteInfo> _fastRoutes = new ConcurrentDictionary<string, RouteInfo>();
        /// <summary>
        /// Packets waiting to be written to the tunnel adapter; single reader
        /// ProcessVpnWriteLoopAsync. Bounded at 4096 with DropOldest, so a slow adapter loses the
        /// oldest packets rather than stalling the receive paths.
        /// </summary>
        private Channel<byte[]> _vpnWriteChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4096) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false });

        /// <summary>
        /// The counters are written with Interlocked from several loops; Interlocked.Read gives a
        /// torn-free 64-bit value.
        /// </summary>
        public long TotalBytesIn => Interlocked.Read(ref _totalBytesIn);
        public long TotalBytesOut => Interlocked.Read(ref _totalBytesOut);
        /// <summary>
        /// Bytes per second, recomputed once a second by StatsLoopAsync as the difference between
        /// consecutive counter readings.
        /// </summary>
        public long CurrentInSpeed { get; private set; }
        public long CurrentOutSpeed { get; private set; }
        public int Latency { get; private set; }
        /// <summary>
        /// Virtual IP of the single peer whose subnet is currently routed; null when none.
        /// ToggleRoute switches it and PEER_OFFLINE clears it.
        /// </summary>
        public string ActiveRouteGateway { get; private set; }
        public int P2PConnectionCount => Peers.Values.Count(p => p.IsP2PVerified);
        public IEnumerable<string> VerifiedP2PPeers => Peers.Where(kv => kv.Value.IsP2PVerified).Select(kv => kv.Key);

        /// <summary>
        /// Creates a peer on first sight with LocalLastSeen and DiscoveryTime set to now; an
        /// existing entry comes back untouched, so callers that want to mark activity set
        /// LocalLastSeen themselves.
        /// </summary>
        public TerminalInfo GetOrAddPeer(string vip)
        {
            return Peers.GetOrAdd(vip, _ => new TerminalInfo { VirtualIp = vip, LocalLastSeen = DateTime.Now, DiscoveryTime = DateTime.Now });
        }

        public event Action OnStateChanged;
        public event Action OnStatsUpdated;
        public event Action OnStatusChanged;

        /// <summary>
        /// Receives the sender's virtual IP and the bytes after its IP header; raised on
        /// thread-pool threads from both the TCP and UDP receive paths.
        /// </summary>
        public event Action<string, byte[]> OnRemoteDesktopPacket;

        /// <summary>
        /// Volatile because Start, Stop and ConnectionLoop read and write it from different threads
        /// without a lock.
        /// </summary>
        private volatile bool _shouldRun;
        /// <summary>
        /// Set just before a network join or switch triggers DisconnectAsync; CleanupResources
        /// reads and clears it once, keeping the adapter for the next ConnectAsync.
        /// </summary>
        private volatile bool _keepVpnOnReconnect;
        private Task _connectionLoopTask;

        private long _totalBytesIn;
        private long _totalBytesOut;
        /// <summary>
        /// Refreshed on every complete frame read by ReceiveLoopAsync; KeepAliveAsync disconnects
        /// when it is more than 30 seconds old.
        /// </summary>
        private DateTime _lastServerActivity = DateTime.Now;

        // UDP P2P
        private UdpClient _p2pClient;
        /// <summary>
        /// Used both as the destination for UDP registrations and to discard datagrams coming back
        /// from the server in the P2P receive thread.
        /// </summary>
        private IPEndPoint _serverUdpEndpoint;
        /// <summary>
        /// Remembers the last TCP source IP that was reported as belonging to a virtual adapter, so
        /// GetLocalIpAddress logs each such IP only once in a row.
        /// </summary>
        private string _lastVpnAdapterWarningIp = null;

        // IP 地址字节缓存
        private readonly ConcurrentDictionary<string, byte[]> _ipBytesCache = new();

        // NAT Components
        private ConcurrentDictionary<string, TcpSession> _tcpSessions = new ConcurrentDictionary<string, TcpSession>();
        /// <summary>
        /// Keyed by the same "src:port-&gt;dst:port" form as _tcpSessions; both are disposed and
        /// emptied by CleanupResources.
        /// </summary>
        private ConcurrentDictionary<string, UdpSession> _udpSessions = new ConcurrentDictionary<string, UdpSession>();

        // TCP
        private TcpClient _client;
        private NetworkStream _stream;
        private CancellationTokenSource _cts;

        // VPN
        private VpnService _vpn;
        /// <summary>
        /// 0 or 1; SafeInvokeStateChanged uses it to let only one delayed OnStateChanged be pending
        /// at a time.
        /// </summary>
        private int _stateChangedPending = 0;
        private ILogger<NetworkService> _logger;

        public NetworkService() { }
        public NetworkService(ILogger<NetworkService> logger) { _logger = logger; }
        public void SetLogger(ILogger<NetworkService> logger) { _logger = logger; }

        /// <summary>
        /// Returns false unconditionally and does nothing else.
        /// </summary>
        public bool InitializeSystem(bool isController)
        {
            return false;
        }

        /// <summary>
        /// A second call while running is ignored. The loop runs on the thread pool and keeps
        /// reconnecting until Stop or StopAsync clears _shouldRun.
        /// </summary>
        public void Start(string server, int port)
        {
            if (_shouldRun) return;
            _shouldRun = true;
            _connectionLoopTask = Task.Run(() => ConnectionLoop(server, port));
        }

        /// <summary>
        /// Clearing _shouldRun first makes ConnectionLoop exit at its next check instead of
        /// reconnecting after the disconnect below.
        /// </summary>
        public async Task StopAsync()
        {
            _shouldRun = false;
            _cts?.Cancel();
            await DisconnectAsync();
        }

        /// <summary>
        /// Same as StopAsync but blocks the calling thread until DisconnectAsync completes.
        /// </summary>
        public void Stop()
        {
            _shouldRun = false;
            _cts?.Cancel();
            DisconnectAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Supervises the session: every 2 seconds it checks IsConnected and calls ConnectAsync
        /// when it is false. A failed attempt costs 2 seconds before and 5 after, so retries come
        /// roughly every 7 seconds. The network-availability handler is attached only for the
        /// loop's lifetime.
        /// </summary>
        private async Task ConnectionLoop(string server, int port)
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            while (_shouldRun)
            {
                if (!IsConnected)
                {
                    try
                    {
                        // The wait comes before each attempt, including the first, so a session
                        // dropped by DisconnectAsync is retried after about 2 seconds rather than
                        // in a tight loop.
                        await Task.Delay(2000);
                        if (!_shouldRun) break;
                        await ConnectAsync(server, port);
                    }
                    catch (Exception)
                    {
                        ConnectionStatus = "连接失败，5秒后重试...";
                        SafeInvokeStateChanged();
                        await Task.Delay(5000);
                    }
                }
                else
                {
                    await Task.Delay(2000);
                }
            }

            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            // Set after the loop exits, which overwrites the text DisconnectAsync left; a later
            // DisconnectAsync then no longer sees the initial value and runs its teardown again.
            ConnectionStatus = "已停止";
            SafeInvokeStateChanged();
        }

        /// <summary>
        /// Losing the physical network drops the session at once instead of waiting for the
        /// 30-second keep-alive timeout; recovery is only logged, since ConnectionLoop reconnects
        /// on its own.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                AddLog("[WARN] 检测到物理网络断开");
                _ = DisconnectAsync();
            }
            else
            {
                AddLog("[INFO] 物理网络已恢复");
            }
        }

        /// <summary>
        /// Opens a session: TCP connect with a 2-second limit, HELLO line, one reply line giving
        /// either an error or the virtual IP, then starts every per-session loop, queues the TCP
        /// REGISTER, starts UDP P2P and brings up the adapter. Any failure before the adapter step
        /// resets state, closes resources and rethrows so ConnectionLoop backs off; adapter failure
        /// is only logged and the session stays up.
        /// </summary>
        public async Task ConnectAsync(string server, int port)
        {
            if (IsConnected) return;

            // Cancelling the old source stops loops left from a previous session. The local copy
            // cts is what the new loops capture, so a later replacement of _cts does not reach
            // them.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var cts = _cts;

            ConnectionStatus = "正在连接...";
            SafeInvokeStateChanged();
            AddLog($"[INFO] 正在连接至 {GlobalVariable.GetDisplayServerAddress(server)}:{GlobalVariable.GetDisplayServerPort(port)}...");

            // 清理上一轮会话中未消费的旧包
            while (_outgoingChannel.Reader.TryRead(out _)) { }

            try
            {
                _client = new TcpClient();
                _client.NoDelay = true;
                try
                {
                    _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                }
                catch { }
                // 8 MiB socket buffers in each direction let batched writes of up to 256 KiB from
                // ProcessOutgoingLoopAsync sit in the kernel without stalling.
                _client.ReceiveBufferSize = 8 * 1024 * 1024;
                _client.SendBufferSize = 8 * 1024 * 1024;

                // If the delay wins, the pending connect is abandoned and the TimeoutException
                // lands in the outer catch, whose CleanupResources closes the client.
                var connectTask = _client.ConnectAsync(server, port);
                var timeoutTask = Task.Delay(2000);
                if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask) throw new TimeoutException("连接超时，请检查服务器地址或防火墙。");
                await connectTask;
                _stream = _client.GetStream();

                // The handshake is newline-terminated text, "HELLO:" then the device SN and
                // network id joined by ':'; everything after it is length-prefixed.
                var hello = Encoding.UTF8.GetBytes($"HELLO:{DeviceSN}:{ActiveNetworkId}\n");
                await _stream.WriteAsync(hello, 0, hello.Length);

                // The reply is read one byte at a time so nothing beyond the newline is consumed;
                // ReceiveLoopAsync then starts exactly at the first 4-byte length prefix.
                var hsList = new List<byte>();
                byte[] singleByte = new byte[1];
                using (var hsCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    // The linked source adds a 10-second limit on the reply while still honouring
                    // cancellation of the session token.
                    hsCts.CancelAfter(10000);
                    while (true)
                    {
                        int r = await _stream.ReadAsync(singleByte, 0, 1, hsCts.Token);
                        if (r == 0) throw new Exception("握手阶段连接关闭");
                        if (singleByte[0] == (byte)'\n') break;
                        hsList.Add(singleByte[0]);
                        // A reply longer than 256 bytes without a newline is treated as not being
                        // a handshake and aborts the connect.
                        if (hsList.Count > 256) throw new Exception("握手数据异常 (过长)");
                    }
                }

                var resp = Encoding.UTF8.GetString(hsList.ToArray());
                // Used when the reply starts with neither "ERROR:" nor "IP:".
                string assignedIp = "10.8.0.2";
                if (resp.StartsWith("ERROR:"))
                {
                    var errMsg = resp.Substring(6).Trim();
                    // An error text containing this phrase also raises RESET before the exception
                    // ends the attempt, letting listeners react to a network that no longer
                    // exists.
                    if (errMsg.Contains("不存在")) OnNetworkEvent?.Invoke("RESET", errMsg);
                    throw new Exception(errMsg);
                }
                else if (resp.StartsWith("IP:"))
                {
                    assignedIp = resp.Substring(3).Trim();
                    AddLog("[INFO] 服务器分配虚拟 IP: " + assignedIp);
                }

                VirtualIp = assignedIp;
                IsConnected = true;
                ConnectionStatus = "已连接";

                // The counter restarts at the handshake size, e.g. a 12-character reply counts 13
                // bytes with its newline; the out counter restarts at zero.
                Interlocked.Exchange(ref _totalBytesIn, hsList.Count + 1); // +1 for newline
                Interlocked.Exchange(ref _totalBytesOut, 0);
                CurrentInSpeed = 0;
                CurrentOutSpeed = 0;
                _lastServerActivity = DateTime.Now;

                SafeInvokeStateChanged();
                AddLog("[SUCCESS] 已连接至服务器: " + GlobalVariable.GetDisplayServerAddress(server) + ":" + GlobalVariable.GetDisplayServerPort(port));

                // All loops share cts.Token and stop when CleanupResources cancels it. They are
                // started before the REGISTER below is queued, but the channel buffers it in any
                // case.
                _ = ReceiveLoopAsync(cts.Token);
                _ = StatsLoopAsync(cts.Token);
                _ = ProcessOutgoingLoopAsync(cts.Token);
                _ = ProcessVpnWriteLoopAsync(cts.Token);

                try
                {
                    var lanIp = GetLocalIpAddress();
                    // TCP registration fields, colon-joined: virtual IP, LAN IP, port 0, device
                    // name, SN, controller subnet, role flag and AppVersion. The UDP registration
                    // in StartP2PAsync uses the same order with its real port and an empty subnet.
                    var reg = $"REGISTER:{VirtualIp}:{lanIp}:0:{DeviceName}:{DeviceSN}:{ControllerTargetSubnet}:{(IsController ? "1" : "0")}:{AppVersion}";
                    var data = Encoding.UTF8.GetBytes(reg);
                    _outgoingChannel.Writer.TryWrite(data);
                    AddLog($"[TCP] Sent registration: {reg}");
                }
                catch (Exception ex) { AddLog("[ERROR] Registration failed: " + ex.Message); }

                _ = KeepAliveAsync(cts.Token);

                // Short pause before UDP registration, after the TCP REGISTER has been queued.
                await Task.Delay(300);

                _ = StartP2PAsync(server, port, cts.Token);
                _ = LatencyLoopAsync(cts.Token);

                try
                {
                    // Reuse path for an adapter kept by CleanupResources. Removing the handler
                    // before adding it leaves exactly one subscription however many reconnects
                    // reuse the adapter, and the early return skips creating a second adapter.
                    if (_vpn != null)
                    {
                        var existingVpn = _vpn;
                        if (existingVpn != null)
                        {
                            AddLog("[VPN] 复用已有 Wintun 适配器，重新配置 IP: " + assignedIp);
                            existingVpn.OnPacketCaptured -= SendPacketToServer;
                            existingVpn.OnPacketCaptured += SendPacketToServer;
                            await existingVpn.Start(assignedIp, "255.255.255.0", "8.8.8.8");
                            return;
                        }
                    }
                    
                    // Fresh adapter when none survived the last session; its captured packets
                    // enter SendPacketToServer.
                    _vpn = new VpnService(IsController);
                    _vpn.OnLog += (msg) => { AddLog(msg); };
                    _vpn.OnPacketCaptured += SendPacketToServer;
                    await _vpn.Start(assignedIp, "255.255.255.0", "8.8.8.8");
                }
                catch (Exception ex) { AddLog("[WARN] Wintun 启动失败: " + ex.Message); }
            }
            catch (Exception ex)
            {
                // The rethrow lets ConnectionLoop show its retry status and wait 5 seconds;
                // CleanupResources runs first so the next attempt starts with no stale socket.
                IsConnected = false;
                ConnectionStatus = "连接失败";
                SafeInvokeStateChanged();
                AddLog("[ERROR] 连接错误: " + ex.Message);
                CleanupResources();
                throw;
            }
        }

        /// <summary>
        /// IPAddress.Parse throws on a malformed string, in which case nothing is cached; callers
        /// wrap this call in try.
        /// </summary>
        private byte[] GetCachedIpBytes(string ip) => _ipBytesCache.GetOrAdd(ip, k => IPAddress.Parse(k).GetAddressBytes());

        /// <summary>
        /// Sole reader of _vpnWriteChannel: waits for data, then drains everything queued before
        /// waiting again. Cancellation surfaces as an exception that ends the loop quietly; packets
        /// written while _vpn is null are dropped.
        /// </summary>
        private async Task ProcessVpnWriteLoopAsync(CancellationToken token)
        {
            try
            {
                while (await _vpnWriteChannel.Reader.WaitToReadAsync(token))
                {
                    while (_vpnWriteChannel.Reader.TryRead(out var packet))
                    {
                        _vpn?.WritePacket(packet);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks the adapter to add a route and, only on success, records it in _fastRoutes so
        /// SendPacketToServer can pick the gateway peer per packet. Returns false when no adapter
        /// exists.
        /// </summary>
        public bool AddRoute(string dest, string mask, string gateway)
        {
            bool res = _vpn?.AddRoute(dest, mask, gateway) ?? false;
            if (res)
            {
                AddLog($"[SUCCESS] 路由已添加: {dest}/{mask} -> {gateway}");
                
                // 快路由转发地址缓存：预先解析网络地址与子网掩码
                try
                {
                    var destBytes = IPAddress.Parse(dest).GetAddressBytes();
                    var maskBytes = IPAddress.Parse(mask).GetAddressBytes();
                    uint nNet = ((uint)destBytes[0] << 24 | (uint)destBytes[1] << 16 | (uint)destBytes[2] << 8 | destBytes[3]);
                    uint nMask = ((uint)maskBytes[0] << 24 | (uint)maskBytes[1] << 16 | (uint)maskBytes[2] << 8 | maskBytes[3]);
                    _fastRoutes[gateway] = new RouteInfo { NetworkAddress = nNet & nMask, SubnetMask = nMask };
                }
                catch { }
            }
            else
            {
                AddLog($"[WARN] 路由添加请求失败: {dest}/{mask} -> {gateway}");
            }
            return res;
        }

        /// <summary>
        /// Toggles the route to a peer's RouteSubnet: calling it for the active gateway removes
        /// that route; calling it for another peer removes the current route first, then adds the
        /// new one and tells the peer its subnet. Peers without a RouteSubnet are ignored.
        /// </summary>
        public async Task ToggleRoute(string vip)
        {
            if (!Peers.TryGetValue(vip, out var peer) || string.IsNullOrEmpty(peer.RouteSubnet)) return;
            string subnet = peer.RouteSubnet;

            if (ActiveRouteGateway == vip)
            {
                await DeleteRoute(subnet, vip);
                ActiveRouteGateway = null;
                AddLog($"[ROUTE] Disabled route to {subnet} via {vip}");
            }
            else
            {
                if (ActiveRouteGateway != null && Peers.TryGetValue(ActiveRouteGateway, out var oldPeer))
                {
                    if (!string.IsNullOrEmpty(oldPeer.RouteSubnet)) await DeleteRoute(oldPeer.RouteSubnet, ActiveRouteGateway);
                }

                var parts = subnet.Split('/');
                string dest = parts[0];
                // Used when the subnet has no "/" part.
                string mask = "255.255.255.0";
                if (parts.Length > 1)
                {
                    if (int.TryParse(parts[1], out int prefix))
                    {
                        // A prefix is turned into a dotted mask: for 24, uint.MaxValue << 8 is
                        // 0xFFFFFF00; GetBytes yields host order, so on little-endian machines the
                        // array is reversed to get 255,255,255,0.
                        var maskBytes = BitConverter.GetBytes(uint.MaxValue << (32 - prefix));
                        if (BitConverter.IsLittleEndian) Array.Reverse(maskBytes);
                        mask = $"{maskBytes[0]}.{maskBytes[1]}.{maskBytes[2]}.{maskBytes[3]}";
                    }
                    else if (parts[1].Contains(".")) mask = parts[1]; // Already in mask format
                }

                if (AddRoute(dest, mask, vip))
                {
                    ActiveRouteGateway = vip;
                    AddLog($"[ROUTE] Activated route to {subnet} via {vip}");
                    // Sent only after the route succeeded; SendControlMessage picks the P2P or
                    // relay path.
                    await SendControlMessage(vip, $"SET_SUBNET:{subnet}");
                }
            }
            SafeInvokeStateChanged();
        }

        /// <summary>
        /// Drops the fast-route entry for the gateway and runs the system route command for the
        /// destination address alone; the mask and gateway are not passed. The process is not
        /// awaited; the 100 ms delay only gives it a head start. Any failure is swallowed.
        /// </summary>
        private async Task DeleteRoute(string subnet, string gateway)
        {
            try
            {
                if (!string.IsNullOrEmpty(gateway) && gateway != "0.0.0.0")
                {
                    _fastRoutes.TryRemove(gateway, out _);
                }

                var parts = subnet.Split('/');
                string dest = parts[0];
                if (!IPAddress.TryParse(dest, out var destAddress)) return;
                Process.Start(new ProcessStartInfo("route", "delete " + destAddress) { CreateNoWindow = true, UseShellExecute = false });
                await Task.Delay(100);
            }
            catch { }
        }

        public void TrySetTerminalRemark(string sn, string remark)
        {
            if (string.IsNullOrEmpty(ActiveNetworkId) || string.IsNullOrEmpty(sn)) return;
            if (!IsConnected) return;

            try
            {
                // Unlike the other control frames, this one carries a trailing newline inside its
                // frame.
                string cmd = $"SET_REMARK:{ActiveNetworkId}:{sn}:{remark}\n";
                var msg = Encoding.UTF8.GetBytes(cmd);
                _outgoingChannel.Writer.TryWrite(msg);
                AddLog($"[INFO] 已发送备注更新请求: {sn}");
            }
            catch (Exception ex)
            {
                AddLog("[WARN] 发送修改备注指令失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a whole buffer; see the offset overload.
        /// </summary>
        public void SendRemoteDesktopPacket(string targetVip, byte[] payload)
        {
            SendRemoteDesktopPacket(targetVip, payload, 0, payload.Length);
        }

        /// <summary>
        /// Wraps a remote-desktop payload in a minimal IPv4 header with protocol 222 and sends it
        /// like any tunnelled packet, so it takes the P2P path when the peer is verified and the
        /// relay otherwise.
        /// </summary>
        public void SendRemoteDesktopPacket(string targetVip, byte[] payload, int offset, int count)
        {
            byte[] packet = new byte[20 + count];
            packet[0] = 0x45;                      // Version 4, IHL 5
            packet[1] = 0x00;                      // TOS
            // Total length is header plus payload, e.g. count 1000 gives 1020, stored big-endian
            // as 0x03, 0xFC. A value above 65535 would wrap in this cast.
            ushort tLen = (ushort)packet.Length;
            packet[2] = (byte)(tLen >> 8);
            packet[3] = (byte)(tLen & 0xFF);
            packet[4] = 0x00; packet[5] = 0x00;    // ID
            packet[6] = 0x00; packet[7] = 0x00;    // Frag
            packet[8] = 64;                        // TTL
            // Both receive paths look for 222 at this offset and hand the payload to
            // OnRemoteDesktopPacket instead of the adapter.
            packet[9] = 222;                       // Custom RD protocol
            packet[10] = 0x00; packet[11] = 0x00;  // Checksum (omitted for local speed)

            try
            {
                // If either address cannot be parsed the catch leaves that address field zero and
                // the packet is still sent.
                Buffer.BlockCopy(GetCachedIpBytes(VirtualIp), 0, packet, 12, 4);
                Buffer.BlockCopy(GetCachedIpBytes(targetVip), 0, packet, 16, 4);
            }
            catch { }

            Buffer.BlockCopy(payload, offset, packet, 20, count);
            SendPacketToServer(packet);
        }

        /// <summary>
        /// Sets up the UDP side of a session: resolves the server, binds an ephemeral socket,
        /// registers over UDP so the server can see this machine's public mapping, re-registers
        /// every 5 seconds, and starts a dedicated receive thread plus CleanupStalePeersLoop. The
        /// socket lives in _p2pClient until CleanupResources closes it.
        /// </summary>
        private async Task StartP2PAsync(string serverIp, int port, CancellationToken token)
        {
            try
            {
                // Resolve server IP
                var ips = await Dns.GetHostAddressesAsync(serverIp);
                // Prefer IPv4: the UDP socket is IPv4-only
                var ip = ips.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? ips.First();

                // The UDP endpoint uses the same port number as the TCP server connection.
                _serverUdpEndpoint = new IPEndPoint(ip, port);

                // Create UDP Client
                _p2pClient = new UdpClient();

                // Disable SIO_UDP_CONNRESET (WSAECONNRESET bug) to avoid exceptions when peers are down
                try { _p2pClient.Client.IOControl((IOControlCode)(-1744830452), new byte[] { 0, 0, 0, 0 }, null); } catch { }

                // 16 MiB buffers absorb bursts; the 100 ms send timeout keeps synchronous SendTo
                // calls on hot paths from stalling for long when the buffer is full.
                _p2pClient.Client.ReceiveBufferSize = 16 * 1024 * 1024;
                _p2pClient.Client.SendBufferSize = 16 * 1024 * 1024;
                _p2pClient.Client.SendTimeout = 100; // Fail fast on busy buffer, no blocking
                
                _p2pClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                
                // Bind to random port
                _p2pClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

                // STUN-like Registration
                // Send a packet to server to tell it our Public IP:Port
                var localIp = GetLocalIpAddress();
                // The bound port is sent so the server can pass it to peers as this machine's LAN
                // port alongside the public mapping it observes.
                var localPort = ((IPEndPoint)_p2pClient.Client.LocalEndPoint).Port;
                // Same field order as the TCP REGISTER, with the real UDP port and an empty subnet
                // field.
                var regMsg = $"REGISTER:{VirtualIp}:{localIp}:{localPort}:{DeviceName}:{DeviceSN}::{(IsController ? "1" : "0")}:{AppVersion}";
                var data = Encoding.UTF8.GetBytes(regMsg);

                await _p2pClient.SendAsync(data, data.Length, _serverUdpEndpoint);
                AddLog($"[P2P] Sent registration (Local: {localIp}:{localPort})");

                // Keep-Alive / Registration Loop
                _ = Task.Run(async () =>
                {
                    // The socket is captured once; when cleanup closes it, the sends fail into the
                    // empty catch until cancellation ends the loop through Task.Delay. Each round
                    // re-reads the LAN IP, so an address change is reported within 5 seconds.
                    var client = _p2pClient;
                    while (!token.IsCancellationRequested && client != null)
                    {
                        await Task.Delay(5000, token);
                        try
                        {
                            var currentLocalIp = GetLocalIpAddress();
                            var currentRegMsg = $"REGISTER:{VirtualIp}:{currentLocalIp}:{localPort}:{DeviceName}:{DeviceSN}::{(IsController ? "1" : "0")}:{AppVersion}";
                            var currentData = Encoding.UTF8.GetBytes(currentRegMsg);
                            await client.SendAsync(currentData, currentData.Length, _serverUdpEndpoint);
                        }
                        catch { }
                    }
                }, token);

                // ReceiveFrom blocks, so the receive loop gets its own long-running thread instead
                // of a pool thread. It ends when the token is cancelled or cleanup nulls
                // _p2pClient; closing the socket unblocks ReceiveFrom with an exception caught
                // below.
                _ = Task.Factory.StartNew(() =>
                {
                    _ = Task.Run(() => CleanupStalePeersLoop(token), token);
                    var client = _p2pClient;
                    if (client == null) return;

                    // One 64 KiB buffer is reused for every datagram, so anything handed to
                    // another thread is copied out first.
                    var recvBuffer = new byte[65536];
                    EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);

                    while (!token.IsCancellationRequested && _p2pClient != null)
                    {
                        try
                        {
                            int received = client.Client.ReceiveFrom(recvBuffer, ref remoteEp);
                            if (received == 0) continue;

                            var remote = (IPEndPoint)remoteEp;

                            // Datagrams from the server's endpoint carry nothing this loop handles
                            // and are dropped.
                            if (remote.Equals(_serverUdpEndpoint)) continue;

                            // Short datagrams starting with 'P' or 'S' are text messages; an IPv4
                            // packet starts with 0x4X, which can never equal either letter, so
                            // packets and text cannot be confused.
                            if (received < 200 && (recvBuffer[0] == 'P' || recvBuffer[0] == 'S'))
                            {
                                string msg = Encoding.UTF8.GetString(recvBuffer, 0, received);

                                // A controller ignores SET_SUBNET; the text then falls through to
                                // the continue below without further handling.
                                if (msg.StartsWith("SET_SUBNET:") && !IsController)
                                {
                                    string sub = msg.Substring("SET_SUBNET:".Length);
                                    TargetLanIp = sub;
                                    AddLog("[INFO] 收到控制端目标网段: " + sub);
                                    continue;
                                }

                                // Answers a punch with an ack and, until the peer is verified,
                                // punches back from the same socket so both sides' NAT mappings
                                // open toward each other.
                                if (msg.StartsWith("PUNCH:"))
                                {
                                    var parts = msg.Split(':');
                                    string peerVip = parts[1];
                                    var peer = GetOrAddPeer(peerVip);
                                    peer.LocalLastSeen = DateTime.Now;

                                    byte[] ackData = Encoding.UTF8.GetBytes("PUNCH_ACK:" + VirtualIp);
                                    client.Client.SendTo(ackData, 0, ackData.Length, SocketFlags.None, remote);

                                    byte[] selfPunch = Encoding.UTF8.GetBytes("PUNCH:" + VirtualIp);
                                    if (!peer.IsP2PVerified) client.Client.SendTo(selfPunch, 0, selfPunch.Length, SocketFlags.None, remote);
                                }
                                else if (msg.StartsWith("PUNCH_ACK:"))
                                {
                                    // Verification happens on the ack: it proves this machine's
                                    // PUNCH reached the peer and the answer came back along the
                                    // same path.
                                    var parts = msg.Split(':');
                                    string peerVip = parts[1];
                                    var peer = GetOrAddPeer(peerVip);
                                    // Only an answer from where the server places the peer (its public or LAN address) counts.
                                    if (!remote.Address.Equals(peer.PublicEndpoint?.Address) && !remote.Address.Equals(peer.LanEndpoint?.Address)) continue;
                                    peer.LocalLastSeen = DateTime.Now;
                                    // Only a new verification or a changed endpoint updates state,
                                    // logs and schedules a UI refresh; repeated acks just refresh
                                    // LocalLastSeen.
                                    if (!peer.IsP2PVerified || !remote.Equals(peer.P2PVerifiedEndpoint))
                                    {
                                        peer.IsP2PVerified = true;
                                        peer.P2PVerifiedEndpoint = remote;
                                        AddLog($"[P2P] Connection ESTABLISHED/UPDATED with {peerVip} via {remote}");

                                        // P2P直连会话建立时，发送一个带 Ticks 的 Ping 包以尽快获得延迟
                                        try
                                        {
                                            // The ticks value comes back unchanged in the
                                            // P2P_PONG, so the first latency reading arrives
                                            // without waiting for the next stale-peer ping.
                                            var buf = Encoding.UTF8.GetBytes($"P2P_PING:{VirtualIp}:{DateTime.UtcNow.Ticks}");
                                            client.Client.SendTo(buf, 0, buf.Length, SocketFlags.None, remote);
                                        }
                                        catch { }

                                        SafeInvokeStateChanged();
                                    }
                                }
                                else if (msg.StartsWith("P2P_PING:"))
                                {
                                    var parts = msg.Split(':');
                                    string peerVip = parts[1];
                                    // The tick string is echoed as received, without parsing.
                                    string ticksStr = parts.Length > 2 ? parts[2] : "";
                                    var peer = GetOrAddPeer(peerVip);
                                    peer.LocalLastSeen = DateTime.Now;
                                    // A ping from an unverified peer means its side is open;
                                    // punching back lets this side verify it too.
                                    if (!peer.IsP2PVerified)
                                    {
                                        try
                                        {
                                            var punchBuf = Encoding.UTF8.GetBytes($"PUNCH:{VirtualIp}");
                                            client.Client.SendTo(punchBuf, 0, punchBuf.Length, SocketFlags.None, remote);
                                        }
                                        catch { }
                                    }
                                    var pongBuf = Encoding.UTF8.GetBytes($"P2P_PONG:{VirtualIp}:{ticksStr}");
                                    client.Client.SendTo(pongBuf, 0, pongBuf.Length, SocketFlags.None, remote);
                                }
                                else if (msg.StartsWith("P2P_PONG:"))
                                {
                                    var parts = msg.Split(':');
                                    string peerVip = parts[1];
                                    var peer = GetOrAddPeer(peerVip);
                                    peer.LocalLastSeen = DateTime.Now;
                                    if (parts.Length > 2 && long.TryParse(parts[2], out long startTicks))
                                    {
                                        // Ticks are 100 ns, so a difference of 250,000 ticks is 25
                                        // ms. Readings below 0 or at 10 seconds and above are
                                        // discarded, which filters out replies to old pings and
                                        // clocks that moved.
                                        long rtt = (DateTime.UtcNow.Ticks - startTicks) / TimeSpan.TicksPerMillisecond;
                                        if (rtt >= 0 && rtt < 10000)
                                        {
                                            peer.Latency = rtt;
                                        }
                                    }
                                }
                                // Every short 'P'/'S' datagram ends here, recognized or not; none
                                // of them reach the packet path or the byte counter.
                                continue;
                            }

                            // Packets are taken only from a P2P-verified peer's verified, public or LAN endpoint;
                            // each side may have verified the other over a different one of these paths.
                            if (received >= 20 && Peers.Any(kv => kv.Value.IsP2PVerified && (remote.Equals(kv.Value.P2PVerifiedEndpoint) || remote.Equals(kv.Value.PublicEndpoint) || remote.Equals(kv.Value.LanEndpoint))))
                            {
                                // The inner IPv4 source address names the sending peer, which may
                                // differ from the peer whose endpoint matched above.
                                string pktSrcIp = $"{recvBuffer[12]}.{recvBuffer[13]}.{recvBuffer[14]}.{recvBuffer[15]}";
                                if (Peers.TryGetValue(pktSrcIp, out var pktPeer))
                                {
                                    pktPeer.LocalLastSeen = DateTime.Now;
                                }

                                // Protocol 222 carries remote-desktop data, which bypasses the
                                // adapter.
                                if (recvBuffer[9] == 222)
                                {
                                    // The header length comes from the IHL nibble times 4, e.g.
                                    // 0x45 gives 20 bytes.
                                    int ipHl = (recvBuffer[0] & 0x0F) * 4;
                                    int rdLen = received - ipHl;
                                    byte[] rdPayload = new byte[rdLen];
                                    Buffer.BlockCopy(recvBuffer, ipHl, rdPayload, 0, rdLen);
                                    // Raised on the thread pool so slow handlers cannot hold up
                                    // the receive thread.
                                    ThreadPool.UnsafeQueueUserWorkItem(_ => OnRemoteDesktopPacket?.Invoke(pktSrcIp, rdPayload), null);
                                }
                                else
                                {
                                    // Copied out of the shared buffer before hand-off.
                                    // HandleProxyTraffic gets the first chance; only packets it
                                    // does not consume go to the adapter queue.
                                    var p2pCopy = new byte[received];
                                    Buffer.BlockCopy(recvBuffer, 0, p2pCopy, 0, received);
                                    if (!HandleProxyTraffic(p2pCopy))
                                        _vpnWriteChannel.Writer.TryWrite(p2pCopy);
                                }
                            }

                            // Every datagram that reaches here is counted, whether it was accepted
                            // or not.
                            Interlocked.Add(ref _totalBytesIn, received);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // ICMP Port Unreachable from a device that isn't running the client.
                            // No AddLog here — hot path, called per ICMP packet.
                        }
                        catch (Exception ex)
                        {
                            // Errors caused by shutdown are not logged; others are logged and the
                            // loop continues.
                            if (ex is not OperationCanceledException && !token.IsCancellationRequested)
                                AddLog("[P2P-Error] " + ex.Message);
                        }
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception ex)
            {
                AddLog("[P2P] Failed to start: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies one PEER line from the server: "PEER:vip:publicIp:publicPort:name:sn" followed
        /// by optional tokens for the LAN endpoint, role flag, status and status time. It then
        /// decides whether an existing P2P tunnel survives a change of public endpoint and, for
        /// peers of the opposite role, starts hole punching. Parse errors end in the catch and are
        /// logged.
        /// </summary>
        private void HandlePeerMessage(string msg)
        {
            try
            {
                var parts = msg.Split(':');
                // Lines with fewer than six fields are ignored; the peer is not even created.
                if (parts.Length < 6) return;

                string peerVip = parts[1];
                var peer = GetOrAddPeer(peerVip);
                // The previous LocalLastSeen and StatusTime are saved before the refresh so the
                // tunnel-activity test below can use them.
                var oldSeen = peer.LocalLastSeen;
                var oldStatusTime = peer.StatusTime;
                peer.LocalLastSeen = DateTime.Now;

                var pubIp = parts[2];
                // A non-numeric port throws here, ending the update through the catch after the
                // peer has already been created.
                var pubPort = int.Parse(parts[3]);

                var newName = parts[4];
                var newSn = parts[5];
                bool infoChanged = (peer.DeviceName != newName || peer.DeviceSN != newSn);
                peer.DeviceName = newName;
                peer.DeviceSN = newSn;

                var pubEp = new IPEndPoint(IPAddress.Parse(pubIp), pubPort);
                IPEndPoint localEp = null;

                // Walks the optional tokens from index 6; tokens that carry an IP consume two
                // slots (IP, then port), every other recognized or unknown token consumes one.
                int idx = 6;
                while (idx < parts.Length)
                {
                    var p = parts[idx];
                    if (string.IsNullOrEmpty(p)) { idx++; continue; }

                    // (1) LAN=ip followed by port in the next part
                    if (p.StartsWith("LAN="))
                    {
                        var ipStr = p.Substring(4);
                        // "LAN=a.b.c.d" with a numeric port in the next field; the three-dot test
                        // is a cheap IPv4 shape check before parsing.
                        if (ipStr.Count(c => c == '.') == 3 && idx + 1 < parts.Length &&
                            int.TryParse(parts[idx + 1], out int lanPort))
                        {
                            // A loopback LAN address, or one equal to the public IP, is consumed
                            // but not stored, so the peer keeps no LAN endpoint from it.
                            if (!ipStr.StartsWith("127.") && ipStr != pubIp)
                                localEp = new IPEndPoint(IPAddress.Parse(ipStr), lanPort);
                            idx += 2;
                            continue;
                        }
                    }

                    // (2) Plain IPv4 address in its own part
                    if (p.Count(c => c == '.') == 3 && idx + 1 < parts.Length &&
                        int.TryParse(parts[idx + 1], out int port))
                    {
                        // Older form: a bare IPv4 in its own field, followed by its port.
                        var lanIp = p;
                        if (!lanIp.StartsWith("127.") && lanIp != pubIp)
                            localEp = new IPEndPoint(IPAddress.Parse(lanIp), port);
                        idx += 2;
                    }
                    else if (p.Contains("/"))
                    {
                        // A CIDR subnet field; skipped here, since the controller side assigns
                        // RouteSubnet below from its own setting.
                        idx++; // subnet CIDR
                    }
                    else if (p == "0" || p == "1")
                    {
                        // "1" marks the peer as a controller, "0" as managed.
                        peer.IsController = (p == "1");
                        idx++;
                    }
                    else if (p.StartsWith("STATUS="))
                    {
                        var sVal = p.Substring(7);
                        // Removal deletes the peer and ends processing; no later token is read.
                        if (sVal == "Removed")
                        {
                            Peers.TryRemove(peerVip, out _);
                            SafeInvokeStateChanged();
                            return;
                        }
                        peer.Status = sVal;
                        // An offline peer loses its P2P state so traffic falls back to the relay.
                        if (sVal == "Offline")
                        {
                            peer.ClearP2PState();
                            infoChanged = true;
                        }
                        idx++;
                    }
                    else if (p.StartsWith("TIME=") && long.TryParse(p.Substring(5), out long serverTicks))
                    {
                        // 记录服务器发出的状态转换时间
                        peer.StatusTime = new DateTime(serverTicks);
                        // Ticks are used as given to build the DateTime; its Kind stays
                        // unspecified.
                        idx++;
                    }
                    else
                    {
                        idx++; // Unrecognized field — skip
                    }
                }

                // On the controller every peer is tagged with the locally configured target
                // subnet, which ToggleRoute later routes.
                if (IsController && !string.IsNullOrEmpty(ControllerTargetSubnet))
                {
                    bool subnetChanged = peer.RouteSubnet != ControllerTargetSubnet;
                    peer.RouteSubnet = ControllerTargetSubnet;
                    if (subnetChanged) infoChanged = true;
                }

                bool wasVerified = peer.IsP2PVerified;
                bool endpointChanged = (peer.PublicEndpoint == null || !peer.PublicEndpoint.Equals(pubEp));

                // A verified tunnel whose public endpoint moved is kept when it carried traffic
                // less than 5 seconds ago and no newer status time arrived, e.g. last seen 2.3
                // seconds ago with an unchanged TIME keeps P2P and only records the new endpoint.
                // Otherwise it is torn down so traffic goes through the relay until a new punch
                // succeeds.
                if (wasVerified)
                {
                    var currentActual = peer.PublicEndpoint;
                    if (currentActual != null && !currentActual.Equals(pubEp))
                    {
                        var now = DateTime.Now;
                        double lastSeenAgo = (now - oldSeen).TotalSeconds;
                        bool statusIsRecent = peer.StatusTime > oldStatusTime;
                        if (lastSeenAgo < 5.0 && !statusIsRecent)
                        {
                            peer.PublicEndpoint = pubEp;
                            // Logs at most once per 30 seconds per peer while the tunnel is kept.
                            if ((now - peer.LastDiscoveryLogTime).TotalSeconds > 30)
                            {
                                AddLog($"[P2P] {peerVip} 公网端点变化 ({currentActual} -> {pubEp})，但隧道活跃(last={lastSeenAgo:F1}s)，保持 P2P");
                                peer.LastDiscoveryLogTime = now;
                            }
                            if (infoChanged) SafeInvokeStateChanged();
                            return;
                        }
                        if ((now - peer.LastDiscoveryLogTime).TotalSeconds > 5)
                        {
                            AddLog($"[P2P] {peerVip} 公网端点变化且隧道静默 ({currentActual} -> {pubEp})，回退中继...");
                            peer.LastDiscoveryLogTime = now;
                        }
                        peer.PublicEndpoint = pubEp;
                        peer.ClearP2PState();
                        wasVerified = false;
                        infoChanged = true;
                    }
                }

                // A verified tunnel with an unchanged endpoint only records the endpoint; the LAN
                // endpoint and punch logic below are skipped.
                if (wasVerified)
                {
                    peer.PublicEndpoint = pubEp;
                    if (infoChanged) SafeInvokeStateChanged();
                    return;
                }

                peer.PublicEndpoint = pubEp;
                peer.LanEndpoint = localEp;
                if (endpointChanged)
                {
                    // DiscoveryTime is normally set by GetOrAddPeer; this covers an entry whose
                    // value is still the default.
                    if (peer.DiscoveryTime == default)
                    {
                        peer.DiscoveryTime = DateTime.Now;
                    }
                }

                if (endpointChanged || infoChanged) SafeInvokeStateChanged();

                // Despite its name this is true only when the two sides have different controller
                // flags; only such pairs punch holes to each other.
                bool firstDiscovery = IsController != peer.IsController;
                if (endpointChanged && firstDiscovery)
                {
                    string lanInfo = localEp != null ? $" (Local: {localEp})" : "";
                    var nowD = DateTime.Now;
                    // 记录上次发现日志的时间，抑制重复日志
                    if (peer.LastDiscoveryLogTime == default(DateTime) || (nowD - peer.LastDiscoveryLogTime).TotalSeconds > 5)
                    {
                        AddLog($"[P2P] Discovered Peer: {peerVip} -> {pubEp}{lanInfo}, attempting hole punch...");
                        peer.LastDiscoveryLogTime = nowD;
                    }
                    // P2P state is cleared before punching on a new endpoint so stale verification
                    // cannot route packets to the old address.
                    peer.ClearP2PState();

                    // Tells the peer over the server to reset and punch as well, so both NATs open
                    // at about the same time.
                    _ = SendControlMessage(peerVip, "RE_PUNCH");

                    // One immediate round of 10 punches at 100 ms intervals, about a second.
                    _ = Task.Run(() => PunchRound(_p2pClient, peer, pubEp, localEp, 10, 100));
                }

                var p2pClientSustained = _p2pClient;
                // The flag keeps at most one sustained punch task per peer, shared with
                // CleanupStalePeersLoop; the finally clears it however the task ends.
                if (firstDiscovery && p2pClientSustained != null && !peer.HasActivePunchTask)
                {
                    peer.HasActivePunchTask = true;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // A fast round of about 1 second, then a slower one of about 10
                            // seconds; each stops as soon as the peer is verified.
                            if (!peer.IsP2PVerified) await PunchRound(p2pClientSustained, peer, pubEp, localEp, 10, 100);
                            if (!peer.IsP2PVerified) await PunchRound(p2pClientSustained, peer, pubEp, localEp, 20, 500);
                        }
                        catch { }
                        finally
                        {
                            peer.HasActivePunchTask = false;
                        }
                    });
                }
            }
            catch (Exception ex) { AddLog($"[P2P] Peer update error: {ex.Message}"); }
        }

        /// <summary>
        /// Sends PUNCH packets toward a peer for the given number of rounds, stopping as soon as
        /// its receive side marks the peer verified. Each round hits the public endpoint,
        /// neighbouring public ports and the LAN endpoint. Send errors are swallowed, and a null
        /// client or socket ends the round early.
        /// </summary>
        private async Task PunchRound(UdpClient client, TerminalInfo peer, IPEndPoint pubEp, IPEndPoint localEp, int rounds, int intervalMs)
        {
            // Four hex characters of a fresh GUID tag this round's punches; receivers read only
            // the second field, so the tag does not change their handling.
            var punchId = Guid.NewGuid().ToString("N").Substring(0, 4);
            var punchPacket = Encoding.UTF8.GetBytes($"PUNCH:{VirtualIp}:{punchId}");

            for (int i = 0; i < rounds; i++)
            {
                if (peer.IsP2PVerified) break;
                try
                {
                    if (client == null) break;
                    var socket = client.Client;
                    if (socket == null) break;
                    
                    socket.SendTo(punchPacket, 0, punchPacket.Length, SocketFlags.None, pubEp);

                    // 端口嗅探补偿（Port Delta Guessing），探测对称式 NAT 的相邻端口映射
                    try
                    {
                        // Also tries ports 1 to 10 above and below the public one, for NATs that
                        // map each destination to a nearby port. For a public port 40000 that is
                        // 40001, 39999, … 40010, 39990, so each round sends up to 21 packets to
                        // the public address plus one to the LAN endpoint.
                        int[] deltas = { 1, -1, 2, -2, 3, -3, 4, -4, 5, -5, 6, -6, 7, -7, 8, -8, 9, -9, 10, -10 };
                        foreach (var delta in deltas)
                        {
                            int predictablePort = pubEp.Port + delta;
                            // Guessed ports at or below 1024 or above 65535 are skipped.
                            if (predictablePort > 1024 && predictablePort <= 65535)
                            {
                                var predictableEp = new IPEndPoint(pubEp.Address, predictablePort);
                                socket.SendTo(punchPacket, 0, punchPacket.Length, SocketFlags.None, predictableEp);
                            }
                        }
                    }
                    catch { }

                    if (localEp != null)
                    {
                        socket.SendTo(punchPacket, 0, punchPacket.Length, SocketFlags.None, localEp);
                    }
                }
                catch { }

                await Task.Delay(intervalMs);
            }
        }

        /// <summary>
        /// Every 5 seconds while connected: disconnects if the server has been silent for over 30
        /// seconds, otherwise re-sends the TCP REGISTER with the current LAN IP and a PING.
        /// Cancellation ends it through the delay.
        /// </summary>
        private async Task KeepAliveAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(5000, token);
                    if (IsConnected)
                    {
                        // _lastServerActivity moves on every frame received, so any traffic, the
                        // PONG included, keeps the session alive.
                        var elapsed = DateTime.Now - _lastServerActivity;
                        if (elapsed.TotalSeconds > 30)
                        {
                            AddLog($"[WARN] 连接超时 (30秒未收到数据)，正在重连...");
                            _ = DisconnectAsync();
                            return;
                        }

                        // Called for its side effect of refreshing LocalIp, which the REGISTER
                        // line below reads.
                        _ = GetLocalIpAddress();
                        var reg = $"REGISTER:{VirtualIp}:{LocalIp}:0:{DeviceName}:{DeviceSN}:{ControllerTargetSubnet}:{(IsController ? "1" : "0")}:{AppVersion}";
                        _outgoingChannel.Writer.TryWrite(Encoding.UTF8.GetBytes(reg));
                        _outgoingChannel.Writer.TryWrite(Encoding.UTF8.GetBytes("PING"));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every 2 seconds: pings each verified peer over its tunnel and drops P2P state after 5
        /// seconds of silence, retries punching for connected opposite-role peers that lack a
        /// tunnel, and removes peers silent past their timeout. Cancellation ends it by throwing
        /// from the delay, outside the try.
        /// </summary>
        private async Task CleanupStalePeersLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(2000, token);
                try
                {
                    var now = DateTime.Now;
                    var keys = Peers.Keys.ToList();
                    bool removedAny = false;
                    bool standbyReset = false;
                    foreach (var vip in keys)
                    {
                        if (Peers.TryGetValue(vip, out var stalePeer))
                        {
                            // With a ping every 2 seconds, more than 5 seconds since the last
                            // packet means roughly two pongs missed; the peer falls back to the
                            // relay until punching verifies it again.
                            if (stalePeer.IsP2PVerified && stalePeer.P2PVerifiedEndpoint != null)
                            {
                                var client = _p2pClient;
                                if (client != null)
                                {
                                    try
                                    {
                                        var buf = Encoding.UTF8.GetBytes($"P2P_PING:{VirtualIp}:{DateTime.UtcNow.Ticks}");
                                        client.Client.SendTo(buf, 0, buf.Length, SocketFlags.None, stalePeer.P2PVerifiedEndpoint);
                                    }
                                    catch { }
                                }

                                var p2pSilentTime = now - stalePeer.LocalLastSeen;
                                if (p2pSilentTime.TotalSeconds > 5)
                                {
                                    AddLog($"[P2P] 隧道心跳超时 ({vip} >5s 无包)，立刻切断 P2P 状态回退中继...");
                                    stalePeer.ClearP2PState();
                                    standbyReset = true;
                                }
                            }
                            else if (stalePeer.Status == "Connected" && stalePeer.PublicEndpoint != null && IsController != stalePeer.IsController)
                            {
                                // A short background round of 5 punches at 200 ms; the
                                // HasActivePunchTask flag keeps these from piling up, since this
                                // check runs every 2 seconds.
                                var client = _p2pClient;
                                if (client != null && !stalePeer.HasActivePunchTask)
                                {
                                    stalePeer.HasActivePunchTask = true;
                                    var pubEp = stalePeer.PublicEndpoint;
                                    var lanEp = stalePeer.LanEndpoint;
                                    _ = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            await PunchRound(client, stalePeer, pubEp, lanEp, 5, 200);
                                        }
                                        catch { }
                                        finally
                                        {
                                            stalePeer.HasActivePunchTask = false;
                                        }
                                    });
                                }
                            }

                            // Connected peers are removed after 90 seconds of silence, all others
                            // after 86,400 seconds, one day.
                            double timeoutSeconds = (stalePeer.Status == "Connected") ? 90.0 : 86400.0;

                            var silentTime = now - stalePeer.LocalLastSeen;
                            if (silentTime.TotalSeconds > timeoutSeconds)
                            {
                                // TryRemove returning false means another thread already removed
                                // the entry, so it is not logged twice.
                                if (Peers.TryRemove(vip, out _))
                                {
                                    AddLog($"[INFO] Peer {vip} timed out (LocalLastSeen: {stalePeer.LocalLastSeen})");
                                    removedAny = true;
                                }
                            }
                        }
                    }
                    // One refresh per sweep, however many peers changed.
                    if (removedAny || standbyReset) SafeInvokeStateChanged();
                }
                catch { }
            }
        }

        /// <summary>
        /// Classifies a message by its first matching tag, strips that tag, writes it to the
        /// ILogger at a matching level, appends it to RecentLogs and raises OnLogEntryAdded. Order
        /// decides the type: a "[WARN]" message containing the start-failure phrase is classed as
        /// ERROR and keeps its "[WARN]" text, because that check comes first.
        /// </summary>
        public void AddLog(string message)
        {
            string type = "INFO";
            if (message.Contains("[ERROR]")) { type = "ERROR"; message = message.Replace("[ERROR]", "").Trim(); }
            else if (message.Contains("启动失败")) type = "ERROR"; // 启动失败通常是致命错误
            // 防火墙/网络策略警告不是严重错误
            else if (message.Contains("[WARN]"))
            {
                type = "WARN"; message = message.Replace("[WARN]", "").Trim();
                // Warnings containing the network-policy phrase are stripped like other warnings
                // but reported as INFO.
                if (message.Contains("网络策略优化失败")) type = "INFO";
            }
            else if (message.Contains("[SUCCESS]")) { type = "SUCCESS"; message = message.Replace("[SUCCESS]", "").Trim(); }
            else if (message.Contains("[P2P]")) { type = "P2P"; message = message.Replace("[P2P]", "").Trim(); }
            else if (message.Contains("[WINTUN-"))
            {
                // Driver lines are graded by the words ERROR or WARN anywhere in the text, then
                // the adapter-name mismatch message is forced back to DRIVER.
                if (message.Contains("ERROR")) type = "DRV-ERR";
                else if (message.Contains("WARN")) type = "DRV-WARN";
                else type = "DRIVER";

                // 将驱动自带的“命名不匹配”日志降级为普通驱动日志
                if (message.Contains("Failed to find matching adapter name"))
                {
                    type = "DRIVER";
                }

                // Removes every bracketed driver tag, non-greedy so text between two tags is kept.
                message = System.Text.RegularExpressions.Regex.Replace(message, @"\[WINTUN-.*?\]", "").Trim();
            }
            else if (message.Contains("[VPN]")) { type = "VPN"; message = message.Replace("[VPN]", "").Trim(); }
            else if (message.Contains("[INFO]")) { type = "INFO"; message = message.Replace("[INFO]", "").Trim(); }

            // Messages with no known tag default to INFO and keep their text untouched.
            string logLine = "[" + type + "] " + message;
            
            switch (type)
            {
                case "ERROR":
                case "DRV-ERR":
                    _logger?.LogError(logLine);
                    break;
                case "WARN":
                case "DRV-WARN":
                    _logger?.LogWarning(logLine);
                    break;
                default:
                    _logger?.LogInformation(logLine);
                    break;
            }

            // 保存到滚动队列
            var entry = new LogEntry
            {
                Time = DateTime.Now.ToString("HH:mm:ss"),
                Type = type,
                Message = message
            };

            RecentLogs.Enqueue(entry);
            while (RecentLogs.Count > 200) // 保留最近 200 条
            {
                RecentLogs.TryDequeue(out _);
            }

            // Invoked synchronously on the caller's thread, which for AddLog can be any loop or
            // receive thread.
            OnLogEntryAdded?.Invoke(entry);
        }

        /// <summary>
        /// Returns the first local IPv4 address inside the given CIDR, or null when there is none
        /// or the input is not an IPv4 "addr/prefix". The TCP connection's own source address is
        /// checked first, then every up, non-virtual interface that has an IPv4 gateway.
        /// </summary>
        public string IsSubnetConflictWithLocal(string subnetCidr)
        {
            try
            {
                var parts = subnetCidr.Split('/');
                if (parts.Length != 2) return null;
                if (!int.TryParse(parts[1], out int prefix)) return null;
                if (!IPAddress.TryParse(parts[0], out var net)) return null;
                
                byte[] netBytes = net.GetAddressBytes();
                if (netBytes.Length != 4) return null; // Only handle IPv4 conflict

                // Packed into a signed int; only equality of masked values is compared, so the
                // sign bit does no harm.
                int netVal = (netBytes[0] << 24) | (netBytes[1] << 16) | (netBytes[2] << 8) | netBytes[3];
                // Prefix 24 gives ~((1 << 8) - 1) = ~0xFF = 0xFFFFFF00; prefix 0 is special-cased
                // to 0 so every address matches.
                int maskVal = prefix == 0 ? 0 : ~((1 << (32 - prefix)) - 1);

                int targetMasked = netVal & maskVal;

                // 1. 优先使用底层 TCP 真实的本地出口 IP，目标网段命中视为本机
                if (_client?.Client?.Connected == true && _client.Client.LocalEndPoint is IPEndPoint localEp)
                {
                    // An IPv4-mapped IPv6 source is converted back to plain IPv4 before the
                    // comparison.
                    IPAddress localIp = localEp.Address;
                    if (localIp.IsIPv4MappedToIPv6) localIp = localIp.MapToIPv4();
                    string localIpStr = localIp.ToString();
                    if (!localIpStr.StartsWith("127.") && localIpStr != "0.0.0.0" && IPAddress.TryParse(localIpStr, out var localIpAddr))
                    {
                        byte[] localIpBytes = localIpAddr.GetAddressBytes();
                        if (localIpBytes.Length == 4)
                        {
                            int localVal = (localIpBytes[0] << 24) | (localIpBytes[1] << 16) | (localIpBytes[2] << 8) | localIpBytes[3];
                            if ((localVal & maskVal) == targetMasked) return localIpStr;
                        }
                    }
                }

                // 2. 回退到全网卡物理映射扫描
                string[] vpnKeywords = {
                    "wintun", "tap-windows", "tap adapter", "tun", "wireguard", "zerotier",
                    "tailscale", "openvpn", "hamachi", "radmin", "vmware", "virtualbox",
                    "hyper-v", "vethernet", "wsl", "docker", "container", "vpn",
                    "secu", "fortinet", "cisco", "sonicwall", "pulse secure", "skyline", "pseudo", "loopback", "npcap", "ezlink"
                };

                // Unlike GetLocalIpAddress, this scan only considers interfaces that have an IPv4
                // gateway.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Ppp) continue; // 排除回环、隧道与 PPP 网卡

                    string desc = (ni.Description ?? "").ToLowerInvariant();
                    string name = (ni.Name ?? "").ToLowerInvariant();
                    // Adapters whose name or description contains any keyword are treated as
                    // virtual and skipped, as in GetLocalIpAddress.
                    if (vpnKeywords.Any(k => desc.Contains(k) || name.Contains(k))) continue;

                    var props = ni.GetIPProperties();
                    if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;

                    foreach (var addrInfo in props.UnicastAddresses)
                    {
                        if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            var bytes = addrInfo.Address.GetAddressBytes();
                            if (bytes.Length == 4)
                            {
                                string ipStr = addrInfo.Address.ToString();
                                if (ipStr.StartsWith("127.") || ipStr.StartsWith("169.254.")) continue;

                                int val = (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
                                if ((val & maskVal) == targetMasked) return ipStr; // 命中本地物理网段
                            }
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        private string GetLocalIpAddress()
        {
            try
            {
                var candidates = new HashSet<string>();
                string bestPrimaryCandidate = null;
                string firstPhysicalCandidate = null;

                // 1. Filter out known virtual/VPN adapters (Wintun, TAP, Tailscale, ZeroTier, etc.)
                string[] vpnKeywords = {
                    "wintun", "tap-windows", "tap adapter", "tun", "wireguard", "zerotier",
                    "tailscale", "openvpn", "hamachi", "radmin", "vmware", "virtualbox",
                    "hyper-v", "vethernet", "wsl", "docker", "container", "vpn",
                    "secu", "fortinet", "cisco", "sonicwall", "pulse secure", "skyline", "pseudo", "loopback", "npcap", "ezlink"
                };

                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Ppp) continue;

                    string desc = (ni.Description ?? "").ToLowerInvariant();
                    string name = (ni.Name ?? "").ToLowerInvariant();

                    if (vpnKeywords.Any(k => desc.Contains(k) || name.Contains(k))) continue;

                    var props = ni.GetIPProperties();
                    // Interfaces with an IPv4 gateway give the preferred candidate, since they
                    // most likely carry the default route.
                    bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));

                    foreach (var addr in props.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string ip = addr.Address.ToString();
                            if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;

                            // Every usable address becomes a candidate, which is what the
                            // TCP-source check below tests against.
                            candidates.Add(ip);
                            if (hasGateway)
                            {
                                if (bestPrimaryCandidate == null) bestPrimaryCandidate = ip;
                            }
                            else
                            {
                                if (firstPhysicalCandidate == null) firstPhysicalCandidate = ip;
                            }
                        }
                    }
                }

                // 2. 优先从真实的 TCP 连接中获取源 IP
                // 如果我们的 TCP 连接的本地源 IP 本身就是一个物理网卡的 IP（即连接没有被路由到虚拟卡/VPN），则直接采用
                if (_client?.Client?.Connected == true && _client.Client.LocalEndPoint is IPEndPoint localEp && !localEp.Address.Equals(IPAddress.Any) && !localEp.Address.Equals(IPAddress.Loopback))
                {
                    IPAddress localIp = localEp.Address;
                    if (localIp.IsIPv4MappedToIPv6)
                    {
                        localIp = localIp.MapToIPv4();
                    }
                    string localIpStr = localIp.ToString();

                    // The TCP source address is trusted only when it belongs to a physical
                    // interface found above; a source on a virtual adapter falls through to the
                    // candidate order.
                    if (candidates.Contains(localIpStr))
                    {
                        LocalIp = localIpStr;
                        SafeInvokeStateChanged();
                        return localIpStr;
                    }
                    else
                    {
                        // Logged once per distinct address rather than on every 5-second
                        // registration.
                        if (_lastVpnAdapterWarningIp != localIpStr)
                        {
                            _lastVpnAdapterWarningIp = localIpStr;
                            AddLog("[INFO] TCP endpoint " + localIpStr + " belongs to VPN/virtual adapter, using physical NIC IP instead");
                        }
                    }
                }

                string bestPhysicalIp = "0.0.0.0";
                if (bestPrimaryCandidate != null)
                {
                    bestPhysicalIp = bestPrimaryCandidate;
                }
                else if (firstPhysicalCandidate != null)
                {
                    bestPhysicalIp = firstPhysicalCandidate;
                }
                else
                {
                    // Fallback to standard dynamic routing determination
                    try
                    {
                        // Connecting a UDP socket sends nothing; it only makes the OS choose a
                        // route and local address, which is read back as the fallback.
                        using (UdpClient socket = new UdpClient())
                        {
                            socket.Connect("8.8.8.8", 53);
                            if (socket.Client.LocalEndPoint is IPEndPoint endPoint)
                            {
                                bestPhysicalIp = endPoint.Address.ToString();
                            }
                        }
                    }
                    catch { }
                }

                // Assigned and announced on every call, which happens at least every 5 seconds
                // from the keep-alive and UDP registration loops.
                LocalIp = bestPhysicalIp;
                SafeInvokeStateChanged();

                return bestPhysicalIp;
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Delivers one IPv4 packet from the adapter or a local builder. It picks a gateway peer
        /// from _fastRoutes for destinations outside the virtual /24, falling back to the
        /// destination itself. A verified gateway gets the packet directly over UDP; otherwise it
        /// goes to the server channel, IPIP-wrapped when the gateway differs from the destination.
        /// </summary>
        private void SendPacketToServer(byte[] packet)
        {
            // Anything shorter than an IPv4 header is dropped.
            if (packet.Length < 20) return;

            // Destination address packed big-endian from header bytes 16–19, matching how AddRoute
            // packed network and mask.
            uint destIn = ((uint)packet[16] << 24) | ((uint)packet[17] << 16) | ((uint)packet[18] << 8) | packet[19];

            string gateway = null;
            // Destinations whose top three bytes equal those of 0x0A080000 are virtual peers
            // themselves and skip the route lookup.
            if ((destIn & 0xFFFFFF00) != 0x0A080000)
            {
                // The first matching route wins; a destination outside every route keeps a null
                // gateway.
                foreach (var kv in _fastRoutes)
                {
                    if ((destIn & kv.Value.SubnetMask) == kv.Value.NetworkAddress)
                    {
                        gateway = kv.Key;
                        break;
                    }
                }
            }

            string destIp = $"{packet[16]}.{packet[17]}.{packet[18]}.{packet[19]}";
            // With no route the destination is the gateway, e.g. a packet to a peer's virtual IP
            // is sent to that peer.
            if (gateway == null) gateway = destIp;

            if (!Peers.IsEmpty && Peers.TryGetValue(gateway, out var peer) && peer.IsP2PVerified)
            {
                // P2PVerifiedEndpoint 空检查，防止竞态下发送到 null 终点
                if (peer.P2PVerifiedEndpoint != null && _p2pClient != null)
                {
                    try
                    {
                        var s = _p2pClient?.Client;
                        if (s != null)
                        {
                            // A direct send counts toward the out counter and skips the relay; if
                            // it throws, the packet falls through to the relay path below.
                            s.SendTo(packet, 0, packet.Length, SocketFlags.None, peer.P2PVerifiedEndpoint);
                            Interlocked.Add(ref _totalBytesOut, packet.Length);
                            return;
                        }
                    }
                    catch { }
                }
            }

            // A routed packet is wrapped in an outer IPv4 header addressed to the gateway peer,
            // which unwraps protocol-4 packets in ReceiveLoopAsync.
            if (gateway != destIp)
            {
                packet = PacketHelper.EncapsulateIpip(packet, VirtualIp, gateway);
            }

            // Queued for ProcessOutgoingLoopAsync; a full channel drops its oldest frame.
            _outgoingChannel.Writer.TryWrite(packet);
        }

        /// <summary>
        /// Coalesces state-change notifications: the first call schedules OnStateChanged 100 ms
        /// later and calls made while it is pending are absorbed, e.g. twenty calls within 50 ms
        /// produce one event. The flag is cleared before the invoke, so a call made during the
        /// handler schedules another.
        /// </summary>
        private void SafeInvokeStateChanged()
        {
            if (Interlocked.CompareExchange(ref _stateChangedPending, 1, 0) == 1) return;

            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                Interlocked.Exchange(ref _stateChangedPending, 0);
                try { OnStateChanged?.Invoke(); } catch { }
            });
        }

        /// <summary>
        /// Sole reader of _outgoingChannel. Each wake-up drains the channel into a 256 KiB batch of
        /// 4-byte-length-prefixed frames and writes it in as few stream writes as possible. While
        /// the TCP client is missing or disconnected, queued frames are discarded. A write failure
        /// logs and disconnects.
        /// </summary>
        private async Task ProcessOutgoingLoopAsync(CancellationToken token)
        {
            byte[] batchBuffer = new byte[262144];
            int batchOffset = 0;

            try
            {
                while (await _outgoingChannel.Reader.WaitToReadAsync(token))
                {
                    var stream = _stream;
                    // Frames queued while there is no live stream are thrown away rather than held
                    // for the next session.
                    if (stream == null || _client == null || !_client.Connected)
                    {
                        while (_outgoingChannel.Reader.TryRead(out _)) { }
                        continue;
                    }

                    batchOffset = 0;
                    while (_outgoingChannel.Reader.TryRead(out var packet))
                    {
                        int packetLen = packet.Length;
                        int requiredSpace = 4 + packetLen;

                        // A frame that would overflow the batch flushes what is there first. With
                        // 1500-byte packets each frame takes 1504 bytes, so 174 fit (261,696
                        // bytes) and the 175th triggers a flush.
                        if (batchOffset + requiredSpace > batchBuffer.Length)
                        {
                            if (batchOffset > 0)
                            {
                                await stream.WriteAsync(batchBuffer, 0, batchOffset, token);
                                Interlocked.Add(ref _totalBytesOut, batchOffset);
                                batchOffset = 0;
                            }
                        }

                        // A frame bigger than the whole buffer is written on its own with its
                        // prefix, bypassing the batch.
                        if (requiredSpace > batchBuffer.Length)
                        {
                            // The length uses BitConverter's machine byte order, the same order
                            // ReceiveLoopAsync reads lengths in.
                            var lenBytes = BitConverter.GetBytes(packetLen);
                            await stream.WriteAsync(lenBytes, 0, 4, token);
                            await stream.WriteAsync(packet, 0, packetLen, token);
                            Interlocked.Add(ref _totalBytesOut, requiredSpace);
                        }
                        else
                        {
                            BitConverter.TryWriteBytes(new Span<byte>(batchBuffer, batchOffset, 4), packetLen);
                            Buffer.BlockCopy(packet, 0, batchBuffer, batchOffset + 4, packetLen);
                            batchOffset += requiredSpace;
                        }
                    }

                    // Whatever remains when the channel is momentarily empty is flushed before
                    // waiting again.
                    if (batchOffset > 0)
                    {
                        await stream.WriteAsync(batchBuffer, 0, batchOffset, token);
                        Interlocked.Add(ref _totalBytesOut, batchOffset);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AddLog("[ERROR] 发送循环异常: " + ex.Message);
                _ = DisconnectAsync();
            }
        }

        /// <summary>
        /// Once a second, turns the byte counters into per-second speeds and raises OnStatsUpdated.
        /// Cancellation ends it through the delay.
        /// </summary>
        private async Task StatsLoopAsync(CancellationToken token)
        {
            long lastIn = 0;
            long lastOut = 0;
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(1000, token);

                long currIn = TotalBytesIn;
                long currOut = TotalBytesOut;

                // For example in counters of 10,000 then 25,000 one second apart give a speed of
                // 15,000 bytes per second.
                CurrentInSpeed = currIn - lastIn;
                CurrentOutSpeed = currOut - lastOut;
                
                lastIn = currIn;
                lastOut = currOut;

                OnStatsUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Reads the server stream as 4-byte length prefixes followed by frames. Text frames are
        /// dispatched as control messages on this loop; everything else is copied and processed on
        /// the thread pool. Any read error or bad length ends the loop and, unless the session is
        /// being cancelled, triggers DisconnectAsync.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            var stream = _stream;
            if (stream == null) return;

            byte[] lenBuf = new byte[4];
            byte[] buffer = new byte[65535];

            try
            {
                while (!token.IsCancellationRequested && _client != null && _client.Connected)
                {
                    int read = 0;
                    while (read < 4)
                    {
                        int r = await stream.ReadAsync(lenBuf, read, 4 - read, token);
                        if (r == 0) throw new Exception("连接关闭");
                        read += r;
                    }

                    // Lengths outside 0 to 100,000 mean the stream is out of step or corrupt, so
                    // the session is dropped rather than resynchronized.
                    int packetLen = BitConverter.ToInt32(lenBuf, 0);
                    if (packetLen > 100000 || packetLen < 0)
                    {
                        throw new Exception($"非法数据包大小: {packetLen}");
                    }

                    // The buffer only grows, up to the 100,000-byte limit, and is reused for every
                    // frame.
                    if (buffer.Length < packetLen)
                    {
                        buffer = new byte[packetLen];
                    }

                    read = 0;
                    while (read < packetLen)
                    {
                        int r = await stream.ReadAsync(buffer, read, packetLen - read, token);
                        if (r == 0) throw new Exception("连接关闭");
                        read += r;
                    }

                    bool isControl = false;
                    // Any complete frame counts as server activity for KeepAliveAsync's 30-second
                    // check.
                    _lastServerActivity = DateTime.Now;

                    // 'I' (0x49) and 'N' (0x4E) have 4 in the high nibble, so "IP:" and "NET..."
                    // text would pass the IPv4 test; these checks route them to the text branch.
                    // Other messages start with letters like 'P', 'S' or 'T', which fail the IPv4
                    // test by themselves.
                    bool looksLikeControl = (packetLen > 3 && buffer[0] == (byte)'I' && buffer[1] == (byte)'P' && buffer[2] == (byte)':');
                    bool looksLikeNetCreated = (packetLen > 4 && buffer[0] == (byte)'N' && buffer[1] == (byte)'E' && buffer[2] == (byte)'T');
                    bool isIpv4 = packetLen > 0 && ((buffer[0] & 0xF0) == 0x40);
                    if (!isIpv4 || looksLikeControl || looksLikeNetCreated)
                    {
                        // Frames of 65,000 bytes or more are not decoded as text, so they are
                        // never control messages.
                        if (packetLen < 65000)
                        {
                            string text = Encoding.UTF8.GetString(buffer, 0, packetLen);
                            // The answer to the keep-alive PING; only marks the frame as control.
                            if (text == "PONG")
                            {
                                isControl = true;
                            }
                            else if (text.StartsWith("IP:") && text.Contains("\n"))
                            {
                                // The server moved this machine's virtual IP; the adapter is
                                // restarted with the new address, and the byte cache is cleared so
                                // built packets stop using the old source.
                                string newIp = text.Replace("IP:", "").Replace("\n", "").Trim();
                                if (newIp != VirtualIp && !string.IsNullOrEmpty(newIp))
                                {
                                    string oldIp = VirtualIp;
                                    VirtualIp = newIp;
                                    AddLog($"[INFO] VIP 已迁移: {oldIp} -> {newIp} (基于设备 SN 保留)");

                                    if (_vpn != null)
                                    {
                                        try
                                        {
                                            await _vpn.Start(newIp, "255.255.255.0", "8.8.8.8");
                                            AddLog($"[INFO] VPN 适配器已更新为 {newIp}");
                                        }
                                        catch (Exception ex)
                                        {
                                            AddLog($"[ERROR] VPN 适配器更新失败: {ex.Message}");
                                        }
                                    }

                                    _ipBytesCache.Clear();

                                    SafeInvokeStateChanged();
                                }
                                isControl = true;
                            }
                            else if (text.StartsWith("PEER:"))
                            {
                                // PEER lines also start with 'P', so they are text frames;
                                // HandlePeerMessage does the parsing.
                                HandlePeerMessage(text);
                                isControl = true;
                            }
                            else if (text.StartsWith("PEER_OFFLINE:"))
                            {
                                // The second field serves as the Peers key and is compared with
                                // ActiveRouteGateway, both of which hold virtual IPs. An active
                                // route through it is deleted, and the peer keeps its entry but
                                // loses P2P state.
                                string sn = text.Split(':')[1];
                                if (ActiveRouteGateway == sn)
                                {
                                    if (Peers.TryGetValue(sn, out var p) && !string.IsNullOrEmpty(p.RouteSubnet))
                                    {
                                        _ = DeleteRoute(p.RouteSubnet, sn);
                                        AddLog("[ROUTE] 终端离线，自动断开路由: " + p.RouteSubnet + " via " + sn);
                                    }
                                    ActiveRouteGateway = null;
                                }
                                if (Peers.TryGetValue(sn, out var peer)) { peer.ClearP2PState(); peer.Status = "Offline"; }
                                AddLog($"[INFO] Peer {sn} went offline");
                                SafeInvokeStateChanged();
                                isControl = true;
                            }
                            else if (text.StartsWith("TERMINALS:"))
                            {
                                try
                                {
                                    // The JSON list replaces Terminals and is merged into Peers:
                                    // connected entries are created if absent, others only update
                                    // peers already known, and this machine's own entry is
                                    // skipped.
                                    var list = JsonSerializer.Deserialize(text.Substring("TERMINALS:".Length), NetworkServiceJsonContext.Default.ListTerminalInfo);
                                    if (list != null)
                                    {
                                        Terminals = list;
                                        // 始终更新终端元数据(设备名/SN/在线状态)，
                                        // 只有P2P直连未验证时才用服务器数据覆盖端点信息。
                                        foreach (var inc in list)
                                        {
                                            if (string.IsNullOrEmpty(inc.VirtualIp) || inc.VirtualIp == VirtualIp) continue;

                                            TerminalInfo existingPeer;
                                            if (inc.Status == "Connected")
                                            {
                                                existingPeer = GetOrAddPeer(inc.VirtualIp);
                                            }
                                            else
                                            {
                                                Peers.TryGetValue(inc.VirtualIp, out existingPeer);
                                            }

                                            if (existingPeer != null)
                                            {
                                                // Metadata always updates (name/info/status/state changed)
                                                existingPeer.DeviceName = inc.DeviceName;
                                                existingPeer.DeviceSN = inc.DeviceSN;
                                                existingPeer.IsController = inc.IsController;
                                                existingPeer.Status = inc.Status;
                                                if (inc.Status == "Connected") {
                                                    existingPeer.LocalLastSeen = DateTime.Now;
                                                    existingPeer.StatusTime = inc.ConnectedAt.ToLocalTime();
                                                }

                                                // Server endpoints overwrite local ones only while
                                                // no tunnel is verified, so a working P2P path is
                                                // not redirected by stale server data.
                                                if (!existingPeer.IsP2PVerified)
                                                {
                                                    // P2P 直连未验证时，更新公网或私网 LAN 端点信息
                                                    if (!string.IsNullOrEmpty(inc.PublicEndpointStr))
                                                    {
                                                        var parts = inc.PublicEndpointStr.Split(':');
                                                        if (parts.Length == 2 && int.TryParse(parts[1], out int p) && IPAddress.TryParse(parts[0], out var ipAddr))
                                                            existingPeer.PublicEndpoint = new IPEndPoint(ipAddr, p);
                                                    }
                                                    if (!string.IsNullOrEmpty(inc.LocalEndpointStr))
                                                    {
                                                        var parts = inc.LocalEndpointStr.Split(':');
                                                        if (parts.Length == 2 && int.TryParse(parts[1], out int p) && IPAddress.TryParse(parts[0], out var ipAddr))
                                                            existingPeer.LanEndpoint = new IPEndPoint(ipAddr, p);
                                                    }
                                                }
                                                else
                                                {
                                                    // bump LocalLastSeen forward only (never back)
                                                    var serverSeen = inc.LastSeen.ToLocalTime();
                                                    // For a verified peer the server's last-seen time
                                                    // can only move LocalLastSeen forward, so it cannot
                                                    // make a live tunnel look stale.
                                                    if (serverSeen > existingPeer.LocalLastSeen) existingPeer.LocalLastSeen = serverSeen;
                                                    existingPeer.StatusTime = serverSeen;
                                                }
                                            }
                                        }
                                        SafeInvokeStateChanged();
                                    }
                                }
                                catch (Exception ex) { AddLog($"[WARN] 解析 TERMINALS 消息失败: {ex.Message}"); }
                                isControl = true;
                            }
                            else if (text.StartsWith("SET_SUBNET:") && !IsController)
                            {
                                // Same handling as the UDP and relayed forms of SET_SUBNET; a
                                // controller ignores it and the frame falls to the data path.
                                string sub = text.Substring("SET_SUBNET:".Length);
                                TargetLanIp = sub;
                                AddLog("[INFO] 收到控制端目标网段: " + sub);
                                isControl = true;
                            }
                            else if (text.StartsWith("NET_CREATED:"))
                            {
                                // Creating a network starts with empty peer and terminal lists; no
                                // reconnect follows.
                                var netId = text.Substring("NET_CREATED:".Length);
                                ActiveNetworkId = netId;
                                Terminals.Clear();
                                Peers.Clear();
                                AddLog("[NET] 组网已创建: " + netId);
                                OnNetworkEvent?.Invoke("CREATED", netId);
                                SafeInvokeStateChanged();
                                isControl = true;
                            }
                            else if (text.StartsWith("NET_JOINED:"))
                            {
                                var netId = text.Substring("NET_JOINED:".Length);
                                ActiveNetworkId = netId;
                                Terminals.Clear();
                                Peers.Clear();
                                AddLog("[NET] 已加入组网: " + netId);
                                OnNetworkEvent?.Invoke("JOINED", netId);
                                SafeInvokeStateChanged();
                                isControl = true;

                                // Server already updated network membership. Reconnect to sync routing.
                                _keepVpnOnReconnect = true;
                                AddLog("[NET] 组网变更，正在重新连接...");
                                // The keep flag set just above makes CleanupResources spare the
                                // adapter; ConnectionLoop reconnects about 2 seconds later and
                                // ConnectAsync reuses it with the new address.
                                _ = DisconnectAsync();
                            }
                            else if (text.StartsWith("NET_LEFT:"))
                            {
                                // The active id is cleared only when the network left is the
                                // active one.
                                var netId = text.Substring("NET_LEFT:".Length);
                                if (ActiveNetworkId == netId)
                                    ActiveNetworkId = "";
                                AddLog("[NET] 已离开组网: " + netId);
                                OnNetworkEvent?.Invoke("LEFT", netId);
                                SafeInvokeStateChanged();
                                isControl = true;
                            }
                            else if (text.StartsWith("NET_SWITCHED:"))
                            {
                                // Only the part before the first ':' is used as the new network
                                // id.
                                var info = text.Substring("NET_SWITCHED:".Length).Split(':', 2);
                                var netId = info[0];
                                ActiveNetworkId = netId;
                                Terminals.Clear();
                                Peers.Clear();
                                OnNetworkEvent?.Invoke("SWITCHED", netId);
                                SafeInvokeStateChanged();
                                isControl = true;

                                // Keep the VPN adapter, server already updated network membership
                                _keepVpnOnReconnect = true;
                                AddLog("[NET] 组网变更，正在重新连接...");
                                _ = DisconnectAsync();
                            }
                            else if (text.StartsWith("NET_ERROR:"))
                            {
                                var err = text.Substring("NET_ERROR:".Length);
                                AddLog("[NET] 操作失败: " + err);
                                OnNetworkEvent?.Invoke("ERROR", err);
                                isControl = true;
                            }
                            else if (text.StartsWith("NET_RESET:"))
                            {
                                // A reset reconnects without the keep flag, so CleanupResources
                                // disposes the adapter and ConnectAsync creates a new one. The
                                // text after the first ':' is the reason, defaulting when absent.
                                var info = text.Substring("NET_RESET:".Length).Split(':', 2);
                                var netId = info[0];
                                var reason = info.Length > 1 ? info[1] : "组网已失效";
                                if (ActiveNetworkId == netId)
                                    ActiveNetworkId = "";
                                AddLog($"[NET] 组网已重置: {netId} ({reason})");
                                OnNetworkEvent?.Invoke("RESET", netId + ":" + reason);
                                SafeInvokeStateChanged();
                                isControl = true;

                                // 组网重置后需要重连，清除路由表中的旧映射
                                AddLog("[NET] 正在重新连接以切换网络状态...");
                                _ = DisconnectAsync();
                            }
                            else if (text.StartsWith("NETS:"))
                            {
                                // The list payload is passed to OnNetworkEvent as raw text.
                                var data = text.Substring("NETS:".Length);
                                AddLog("[NET] 组网列表已更新");
                                OnNetworkEvent?.Invoke("LIST", data);
                                isControl = true;
                            }
                        }
                    }

                    if (!isControl)
                    {
                        // Data frames count their 4-byte prefix too; control frames are not
                        // counted.
                        Interlocked.Add(ref _totalBytesIn, packetLen + 4);

                        // Copied because buffer is reused by the next read while the work item may
                        // still be running.
                        byte[] pktData = new byte[packetLen];
                        Buffer.BlockCopy(buffer, 0, pktData, 0, packetLen);

                        ThreadPool.UnsafeQueueUserWorkItem(_ =>
                        {
                            try
                            {
                                if (pktData.Length >= 20)
                                {
                                    // The P2P heartbeat decides liveness for verified peers, so
                                    // relayed packets only refresh unverified ones.
                                    string pktSrcIp = $"{pktData[12]}.{pktData[13]}.{pktData[14]}.{pktData[15]}";
                                    // Only a peer not P2P-verified: the P2P heartbeat judges the direct path.
                                    if (Peers.TryGetValue(pktSrcIp, out var pktPeer) && !pktPeer.IsP2PVerified)
                                    {
                                        pktPeer.LocalLastSeen = DateTime.Now;
                                    }

                                    // Protocol 222: remote desktop payload
                                    if (pktData[9] == 222)
                                    {
                                        // Payload is everything after the IPv4 header, sized from
                                        // the IHL nibble.
                                        int ipHl = (pktData[0] & 0x0F) * 4;
                                        int rdLen = pktData.Length - ipHl;
                                        byte[] rdPayload = new byte[rdLen];
                                        Buffer.BlockCopy(pktData, ipHl, rdPayload, 0, rdLen);
                                        OnRemoteDesktopPacket?.Invoke(pktSrcIp, rdPayload);
                                        return;
                                    }
                                    // 中继控制消息 (Protocol 253)
                                    if (pktData[9] == 253)
                                    {
                                        // Protocol 253 carries relayed control text from
                                        // SendControlMessage; it is consumed here and never
                                        // reaches the adapter.
                                        int ipHl = (pktData[0] & 0x0F) * 4;
                                        int ctrlLen = pktData.Length - ipHl;
                                        string ctrlMsg = Encoding.UTF8.GetString(pktData, ipHl, ctrlLen);
                                        if (ctrlMsg.StartsWith("SET_SUBNET:") && !IsController)
                                        {
                                            string sub = ctrlMsg.Substring("SET_SUBNET:".Length);
                                            TargetLanIp = sub;
                                            AddLog("[INFO] 经由中继收到控制端目标网段: " + sub);
                                        }
                                        else if (ctrlMsg == "RE_PUNCH")
                                        {
                                            // The peer's request to restart punching: P2P state is
                                            // reset and, if a public endpoint is known, 15 punches
                                            // at 100 ms are sent.
                                            var peer = GetOrAddPeer(pktSrcIp);
                                            AddLog($"[P2P] 收到 {pktSrcIp} 的中继唤醒，强制重置状态并打洞...");
                                            peer.ClearP2PState();
                                            if (peer.PublicEndpoint != null)
                                            {
                                                var client = _p2pClient;
                                                if (client != null)
                                                {
                                                    _ = PunchRound(client, peer, peer.PublicEndpoint, peer.LanEndpoint, 15, 100);
                                                }
                                            }
                                        }
                                        return;
                                    }
                                    // IPIP 封装：剥离外层头部
                                    if (pktData[9] == 4) // IPIP payload
                                    {
                                        // IPIP from SendPacketToServer: the outer header is
                                        // stripped and the inner packet continues below.
                                        int ipHl = (pktData[0] & 0x0F) * 4;
                                        if (pktData.Length > ipHl)
                                        {
                                            byte[] inner = new byte[pktData.Length - ipHl];
                                            Buffer.BlockCopy(pktData, ipHl, inner, 0, inner.Length);
                                            pktData = inner;
                                        }
                                    }
                                }

                                // As on the UDP path, the proxy gets first refusal and the adapter
                                // gets the rest.
                                if (!HandleProxyTraffic(pktData))
                                    _vpnWriteChannel.Writer.TryWrite(pktData);
                            }
                            catch { }
                        }, null);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested && ex is not OperationCanceledException)
                {
                    AddLog("[ERROR] 接收循环: " + ex.Message);
                    _ = DisconnectAsync();
                }
            }
        }

        /// <summary>
        /// Every 3 seconds: pings the peer keyed by the fixed server-side address when it is
        /// connected, then ICMP-pings every peer in parallel and schedules a UI refresh.
        /// Cancellation ends it by throwing from the delay outside the try.
        /// </summary>
        private async Task LatencyLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (Peers.TryGetValue("10.8.0.1", out var serverPeer) && serverPeer.Status == "Connected")
                    {
                        using var ping = new Ping();
                        var reply = await ping.SendPingAsync("10.8.0.1", 2000);
                        if (reply.Status == IPStatus.Success)
                        {
                            serverPeer.Latency = reply.RoundtripTime;
                        }
                        else
                        {
                            // A failed ping sets -1 only when there is no positive reading yet, so
                            // the last good latency survives an occasional loss.
                            if (serverPeer.Latency <= 0) serverPeer.Latency = -1;
                        }
                    }

                    var tasks = Peers.Keys.ToList().Select(vip => MeasurePeerLatency(vip)).ToArray();
                    await Task.WhenAll(tasks);

                    SafeInvokeStateChanged(); // refresh UI
                }
                catch
                {
                    // Fallback
                    if (Peers.TryGetValue("10.8.0.1", out var serverPeer) && serverPeer.Latency <= 0)
                    {
                        serverPeer.Latency = -1;
                    }
                }
                await Task.Delay(3000, token);
            }
        }

        /// <summary>
        /// Verified peers are skipped because P2P_PONG already measures them over the tunnel.
        /// Otherwise an ICMP ping with a 1.5-second limit updates Latency, keeping any positive
        /// reading when it fails.
        /// </summary>
        private async Task MeasurePeerLatency(string vip)
        {
            if (Peers.TryGetValue(vip, out var peer))
            {
                if (peer.IsP2PVerified) return; // Skip ICMP if we have direct P2P path

                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(vip, 1500);
                    if (reply.Status == IPStatus.Success)
                    {
                        peer.Latency = reply.RoundtripTime;
                        return;
                    }
                    else
                    {
                        if (peer.Latency <= 0) peer.Latency = -1;
                    }
                }
                catch
                {
                    if (peer.Latency <= 0) peer.Latency = -1;
                }
            }
        }

        /// <summary>
        /// Marks the session down, clears peers, routes and counters, and closes sockets and the
        /// adapter. It is called from many loops; once the status text is the initial value again,
        /// later calls return at once.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Both conditions must hold to skip, so a failed connect whose status shows the
            // failure still runs the teardown.
            if (!IsConnected && ConnectionStatus == "未连接") return;

            IsConnected = false;
            ConnectionStatus = "未连接";
            ClearState();
            AddLog("[UI] 触发由于断开连接导致的状态刷新");
            SafeInvokeStateChanged();
            CleanupResources();
            AddLog("[INFO] 连接已断开");
        }

        /// <summary>
        /// Resets session data but leaves sockets and the adapter to CleanupResources; both
        /// counters go back to zero.
        /// </summary>
        private void ClearState()
        {
            Peers.Clear();
            Terminals = new List<TerminalInfo>();
            Interlocked.Exchange(ref _totalBytesIn, 0);
            Interlocked.Exchange(ref _totalBytesOut, 0);
            CurrentInSpeed = 0;
            CurrentOutSpeed = 0;
            ActiveRouteGateway = null;
            _fastRoutes.Clear();
        }

        /// <summary>
        /// Snapshots every session resource, nulls the fields, then closes the snapshots, so loops
        /// that re-read a field see null instead of a half-closed object. The adapter survives only
        /// when _keepVpnOnReconnect was set, and the flag is cleared here in either case.
        /// </summary>
        private void CleanupResources()
        {
            var cts = _cts;
            var client = _client;
            var stream = _stream;
            var p2pClient = _p2pClient;
            bool keepVpn = _keepVpnOnReconnect;
            _keepVpnOnReconnect = false;
            var vpn = keepVpn ? null : _vpn;

            _cts = null;
            _client = null;
            _stream = null;
            _p2pClient = null;
            if (!keepVpn)
            {
                _vpn = null;
            }

            // Closing the stream and UDP socket unblocks the receive loop and the receive thread,
            // which then exit through their catch blocks.
            try
            {
                cts?.Cancel();
                cts?.Dispose();
                stream?.Close();
                client?.Close();
                p2pClient?.Close();
                vpn?.Dispose();

                foreach (var session in _tcpSessions.Values)
                {
                    session.Dispose();
                }
                _tcpSessions.Clear();

                foreach (var session in _udpSessions.Values)
                {
                    session.Dispose();
                }
                _udpSessions.Clear();

                // Packets still waiting for the adapter are discarded so they cannot be written
                // after the next session starts.
                while (_vpnWriteChannel.Reader.TryRead(out _)) { }
            }
            catch { }
        }

        /// <summary>
        /// Queues a text frame on the server channel; ProcessOutgoingLoopAsync adds the length
        /// prefix.
        /// </summary>
        private void SendTcpControlMessage(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            _outgoingChannel.Writer.TryWrite(data);
        }

        /// <summary>
        /// Network commands are colon-joined text sent to the server; the outcome arrives later as
        /// a NET_* message in ReceiveLoopAsync. Each command is refused with a log line while
        /// disconnected.
        /// </summary>
        public void CreateNetwork(string name, string key)
        {
            if (!IsConnected)
            {
                AddLog("[NET] 未连接服务器，无法创建组网");
                return;
            }
            SendTcpControlMessage($"CREATE_NET:{name}:{key}");
            AddLog($"[NET] 正在创建组网: {name}...");
        }

        public void JoinNetwork(string networkId, string key)
        {
            if (!IsConnected)
            {
                AddLog("[NET] 未连接服务器，无法加入组网");
                return;
            }
            SendTcpControlMessage($"JOIN_NET:{networkId}:{key}");
            AddLog($"[NET] 正在加入组网: {networkId}...");
        }

        public void JoinNetworkOpen(string networkId)
        {
            if (!IsConnected)
            {
                AddLog("[NET] 未连接服务器，无法加入组网");
                return;
            }
            SendTcpControlMessage($"JOIN_NET_OPEN:{networkId}");
            AddLog($"[NET] 正在加入组网: {networkId}...");
        }

        public void LeaveNetwork(string networkId)
        {
            if (!IsConnected)
            {
                AddLog("[NET] 未连接服务器，无法离开组网");
                return;
            }
            SendTcpControlMessage($"LEAVE_NET:{networkId}");
            AddLog($"[NET] 正在离开组网: {networkId}...");
        }

        public void SwitchNetwork(string networkId)
        {
            if (!IsConnected)
            {
                AddLog("[NET] 未连接服务器，无法切换组网");
                return;
            }
            SendTcpControlMessage($"SWITCH_NET:{networkId}");
            AddLog($"[NET] 正在切换到组网: {networkId}...");
        }

        /// <summary>
        /// The server's answer comes back as a NETS: frame.
        /// </summary>
        public void ListNetworks()
        {
            if (!IsConnected)
            {
                AddLog("[NET] 未连接服务器");
                return;
            }
            SendTcpControlMessage("LIST_NETS");
        }

        /// <summary>
        /// Sends a short text command to one peer: raw over the UDP tunnel when it is verified,
        /// otherwise as a protocol-253 IPv4 packet relayed through SendPacketToServer, or only a
        /// warning when there is no session.
        /// </summary>
        private async Task SendControlMessage(string targetVip, string message)
        {
            try
            {
                byte[] msgData = Encoding.UTF8.GetBytes(message);

                // Send via P2P tunnel if the peer is verified, to bypass the slower relay path.
                if (Peers.TryGetValue(targetVip, out var peer) && peer.IsP2PVerified && peer.P2PVerifiedEndpoint != null && _p2pClient != null)
                {
                    // Sent as plain text; the peer's receive thread treats it as text only if it
                    // is shorter than 200 bytes and starts with 'P' or 'S'.
                    _p2pClient.Send(msgData, msgData.Length, peer.P2PVerifiedEndpoint);
                    AddLog($"[P2P] Sent control: {message} -> {targetVip}");
                }
                else if (IsConnected && !string.IsNullOrEmpty(VirtualIp))
                {
                    // Minimal IPv4 header with length, TTL and protocol set; every other field,
                    // the checksum included, stays zero.
                    byte[] packet = new byte[20 + msgData.Length];
                    packet[0] = 0x45;
                    packet[1] = 0x00;
                    ushort len = (ushort)packet.Length;
                    packet[2] = (byte)(len >> 8);
                    packet[3] = (byte)(len & 0xFF);
                    packet[8] = 64;
                    packet[9] = 0xFD; // 253 = control
                    try
                    {
                        Buffer.BlockCopy(GetCachedIpBytes(VirtualIp), 0, packet, 12, 4);
                        Buffer.BlockCopy(GetCachedIpBytes(targetVip), 0, packet, 16, 4);
                    }
                    catch { }
                    Buffer.BlockCopy(msgData, 0, packet, 20, msgData.Length);
                    SendPacketToServer(packet);
                    AddLog($"[RELAY] Sent control via Relay: {message} -> {targetVip}");
                }
                else
                {
                    AddLog($"[WARN] 隧道未就绪，控制消息无法发送到 {targetVip}: {message}");
                }
            }
            catch (Exception ex)
            {
                AddLog($"[WARN] Failed to send control message: {ex.Message}");
            }
        }

        /// <summary>
        /// Managed-side TCP proxy: looks up a session by the packet's 4-tuple and passes the TCP
        /// segment to it, creating one only for a SYN. Segments for unknown connections without SYN
        /// are dropped. Once more than 20 sessions exist, those idle over 120 seconds are disposed
        /// on each call.
        /// </summary>
        private void HandleTcpTraffic(byte[] packet, int ipHdrLen, string srcIp, string destIp)
        {
            try
            {
                int offset = ipHdrLen;
                if (packet.Length < offset + 20) return; // TCP Header min size

                ushort srcPort = (ushort)((packet[offset] << 8) | packet[offset + 1]);
                ushort dstPort = (ushort)((packet[offset + 2] << 8) | packet[offset + 3]);

                byte tcpFlags = packet[offset + 13];
                // Data offset is the high nibble of byte 12 in 32-bit words, e.g. 0x50 gives a
                // 20-byte header.
                int tcpHdrLen = (packet[offset + 12] >> 4) * 4;
                int payloadLen = packet.Length - (offset + tcpHdrLen);

                // Direction matters: the key runs from the tunnel-side source to the real
                // destination.
                string key = $"{srcIp}:{srcPort}->{destIp}:{dstPort}";

                if (!_tcpSessions.TryGetValue(key, out var session))
                {
                    // TryAdd guards against two threads creating the same session; the loser's
                    // object is not used.
                    if ((tcpFlags & 0x02) != 0) // SYN
                    {
                        session = new TcpSession
                        {
                            Key = key,
                            SrcEp = new IPEndPoint(IPAddress.Parse(srcIp), srcPort),
                            DstEp = new IPEndPoint(IPAddress.Parse(destIp), dstPort),
                            LocalSeq = (uint)Random.Shared.Next(1000, 100000),
                            SendPacket = SendPacketToServer,
                            Log = AddLog
                        };
                        if (_tcpSessions.TryAdd(key, session))
                        {
                            AddLog($"[NAT-TCP] New Session: {key}");
                            session.HandlePacket(packet, offset, payloadLen);
                        }
                    }
                }
                else
                {
                    session.HandlePacket(packet, offset, payloadLen);
                }

                // The sweep copies the keys first and checks each session's LastActive, so
                // sessions still in use survive.
                if (_tcpSessions.Count > 20)
                {
                    foreach (var k in _tcpSessions.Keys.ToList())
                    {
                        if (_tcpSessions.TryGetValue(k, out var s))
                        {
                            if ((DateTime.Now - s.LastActive).TotalSeconds > 120)
                            {
                                s.Dispose();
                                _tcpSessions.TryRemove(k, out _);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// On the managed side, takes ICMP, TCP and UDP packets addressed beyond the virtual
        /// network and handles them locally; returns true when the packet was consumed. The
        /// controller, packets to this machine's own virtual IP, addresses ending in .255 and the
        /// virtual /24 all return false so the packet goes to the adapter.
        /// </summary>
        private bool HandleProxyTraffic(byte[] packet)
        {
            // Only execute proxy logic on the managed side
            if (IsController) return false;

            try
            {
                if (packet.Length < 20) return false;
                int ipHdrLen = (packet[0] & 0x0F) * 4;
                if (packet.Length < ipHdrLen) return false;

                byte proto = packet[9];
                string srcIp = $"{packet[12]}.{packet[13]}.{packet[14]}.{packet[15]}";
                string destIp = $"{packet[16]}.{packet[17]}.{packet[18]}.{packet[19]}";

                if (destIp == VirtualIp) return false;

                // Ignore Directed Broadcasts and Multicasts (sent by Windows Shell and OS)
                if (destIp.EndsWith(".255")) return false;
                // Traffic between virtual peers is not proxied.
                if (PacketHelper.IsIpInSubnet(destIp, "10.8.0.0/24")) return false;

                // Handle ICMP, TCP and UDP proxy
                if (proto == 1) { HandleIcmpTraffic(packet, ipHdrLen, srcIp, destIp); return true; }
                // Other protocols return false and go to the adapter.
                if (proto == 6) { HandleTcpTraffic(packet, ipHdrLen, srcIp, destIp); return true; }
                if (proto == 17) { HandleUdpTraffic(packet, ipHdrLen, srcIp, destIp); return true; }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Only echo requests are handled: the ping is repeated from this machine with the same
        /// payload and, on success, answered with a built echo reply. Other ICMP types are consumed
        /// without action.
        /// </summary>
        private void HandleIcmpTraffic(byte[] packet, int ipHdrLen, string srcIp, string destIp)
        {
            if (packet.Length < ipHdrLen + 8) return;

            byte type = packet[ipHdrLen];
            byte code = packet[ipHdrLen + 1];

            if (type == 8 && code == 0)
            { // Echo Request
                // The identifier and sequence number are copied so the reply matches the request
                // the sender is waiting for.
                byte[] icmpIdAndSeq = new byte[4];
                Array.Copy(packet, ipHdrLen + 4, icmpIdAndSeq, 0, 4);

                int payloadLen = packet.Length - (ipHdrLen + 8);
                byte[] payload = new byte[payloadLen];
                Array.Copy(packet, ipHdrLen + 8, payload, 0, payloadLen);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var ping = new Ping();
                        // The real ping runs off the calling thread with a 2-second limit;
                        // failures send no reply.
                        var reply = await ping.SendPingAsync(destIp, 2000, payload);
                        if (reply.Status == IPStatus.Success)
                        {
                            // Source and destination are swapped: the reply appears to come from
                            // the pinged host and goes back to the original sender.
                            SendIcmpReply(destIp, srcIp, icmpIdAndSeq, reply.Buffer);
                        }
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Managed-side UDP proxy: the payload is handed to a per-4-tuple UdpSession, which sends
        /// it on the real network and returns replies through SendPacketToServer. Once more than
        /// 100 sessions exist, those idle over 60 seconds are disposed.
        /// </summary>
        private void HandleUdpTraffic(byte[] packet, int ipHdrLen, string srcIp, string destIp)
        {
            try
            {
                int off = ipHdrLen;
                if (packet.Length < off + 8) return;

                ushort srcPort = (ushort)((packet[off] << 8) | packet[off + 1]);
                ushort dstPort = (ushort)((packet[off + 2] << 8) | packet[off + 3]);
                // The UDP length field covers header plus payload, e.g. 36 means 28 payload bytes.
                ushort udpTotalLen = (ushort)((packet[off + 4] << 8) | packet[off + 5]);

                int payloadLen = udpTotalLen - 8;
                // A length below the 8-byte header or longer than the captured packet drops it.
                if (payloadLen < 0 || packet.Length < off + 8 + payloadLen) return;

                string key = $"{srcIp}:{srcPort}->{destIp}:{dstPort}";
                if (!_udpSessions.TryGetValue(key, out var session))
                {
                    session = new UdpSession(srcIp, srcPort, destIp, dstPort, SendPacketToServer);
                    // When another thread added the same key first, the new session is disposed
                    // and the existing one is used.
                    if (!_udpSessions.TryAdd(key, session)) { session.Dispose(); session = _udpSessions[key]; }
                }

                byte[] data = new byte[payloadLen];
                Array.Copy(packet, off + 8, data, 0, payloadLen);
                session.Send(data);

                if (_udpSessions.Count > 100)
                {
                    foreach (var k in _udpSessions.Keys)
                    {
                        if (_udpSessions.TryGetValue(k, out var s))
                        {
                            if ((DateTime.Now - s.LastActive).TotalSeconds > 60)
                            {
                                s.Dispose();
                                _udpSessions.TryRemove(k, out _);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds an IPv4 echo reply: a 20-byte header, then an 8-byte ICMP header with the
        /// original identifier and sequence, then the payload. It is sent through
        /// SendPacketToServer like any tunnelled packet.
        /// </summary>
        private void SendIcmpReply(string realSrcIp, string realDestIp, byte[] idAndSeq, byte[] payload)
        {
            int ipLen = 20;
            int icmpLen = 8 + payload.Length;
            int totalLen = ipLen + icmpLen;
            byte[] packet = new byte[totalLen];

            // IP Header
            packet[0] = 0x45;
            packet[1] = 0x00;
            packet[2] = (byte)(totalLen >> 8);
            packet[3] = (byte)(totalLen & 0xFF);
            // A fixed identification value; fragmentation fields stay zero.
            packet[4] = 0x00; packet[5] = 0x01; // ID
            packet[6] = 0x00; packet[7] = 0x00;
            packet[8] = 64; // TTL
            packet[9] = 1;  // Protocol (ICMP)
            packet[10] = 0x00; packet[11] = 0x00;

            byte[] srcBytes = IPAddress.Parse(realSrcIp).GetAddressBytes();
            byte[] dstBytes = IPAddress.Parse(realDestIp).GetAddressBytes();
            Array.Copy(srcBytes, 0, packet, 12, 4);
            Array.Copy(dstBytes, 0, packet, 16, 4);

            // The checksum field is still zero when the header checksum is computed, as the
            // computation requires.
            ushort ipChk = PacketHelper.CalculateChecksum(packet, 0, ipLen);
            packet[10] = (byte)(ipChk & 0xFF);
            packet[11] = (byte)(ipChk >> 8);

            // ICMP Header
            int icmpPos = ipLen;
            packet[icmpPos] = 0; // Type 0 (Echo Reply)
            packet[icmpPos + 1] = 0; // Code
            // Zeroed before the ICMP checksum is computed over the header and payload.
            packet[icmpPos + 2] = 0; packet[icmpPos + 3] = 0; // Checksum

            Array.Copy(idAndSeq, 0, packet, icmpPos + 4, 4);
            Array.Copy(payload, 0, packet, icmpPos + 8, payload.Length);

            // The ICMP checksum covers only the ICMP part, from its header through the payload.
            ushort icmpChk = PacketHelper.CalculateChecksum(packet, icmpPos, icmpLen);
            packet[icmpPos + 2] = (byte)(icmpChk & 0xFF);
            packet[icmpPos + 3] = (byte)(icmpChk >> 8);

            SendPacketToServer(packet);
        }
    }
}
