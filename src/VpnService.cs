/*
 * Creates or reuses one Wintun adapter, gives it a static address and network policy, then moves
 * raw packets between it and the app. Start runs under a semaphore: if already running it only
 * reapplies the address, otherwise it opens or creates the adapter, configures it, starts a
 * session and launches ReadLoop on a pool thread. ReadLoop copies each received packet into a new
 * array and raises OnPacketCaptured, while WritePacket pushes app packets into the same session
 * from any thread. Stop clears _isRunning first so new writes return early, cancels the reader,
 * waits briefly for writers counted in _sessionRefCount, then ends the session and closes the
 * adapter.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EZLink.Native;

namespace EZLink.Services
{
    public class VpnService : IDisposable
    {
        /// <summary>
        /// Wintun session handle, zero when no session exists; ReadLoop and WritePacket both
        /// re-check it on every pass, and Stop zeroes it after ending the session.
        /// </summary>
        private IntPtr _session = IntPtr.Zero;
        private Wintun.WINTUN_ADAPTER_HANDLE _adapter = default;
        private CancellationTokenSource? _cts;
        private volatile bool _isRunning = false;
        private Task? _readTask;

        private readonly string _adapterName;
        private const string ADAPTER_TYPE = "Wintun";
        private string? _currentAdapterName;
        /// <summary>
        /// Lets only one Start run at a time, so two callers cannot both open or create the
        /// adapter; Stop and WritePacket do not take it.
        /// </summary>
        private readonly SemaphoreSlim _startLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Tunnel GUID used when creating the non-controller adapter; the controller adapter is
        /// given a different GUID in Start.
        /// </summary>
        private readonly Guid ADAPTER_GUID = new Guid("deadbeef-dead-beef-dead-beefdeadbeef");
        
        /// <summary>
        /// Kept in a field so the delegate handed to native code is not garbage-collected. Because
        /// it is static and assigned only once, its closure captures the first instance that
        /// starts, so Wintun log lines go to that instance's OnLog.
        /// </summary>
        private static Wintun.WINTUN_LOGGER_CALLBACK? _wintunLoggerCallback = null;
        /// <summary>
        /// Number of WritePacket calls currently using the session; Stop polls it before ending the
        /// session so that a send is not left writing into a freed ring.
        /// </summary>
        private volatile int _sessionRefCount = 0;

        [DllImport("kernel32", SetLastError = true)]
        private static extern int WaitForSingleObject(IntPtr handle, int milliseconds);

        public event Action<string>? OnLog;
        public event Action<byte[]>? OnPacketCaptured;

        /// <summary>
        /// The flag selects both the adapter name and, in Start, the tunnel GUID, so a controller
        /// and a client can run side by side with separate adapters.
        /// </summary>
        public VpnService(bool isController = false)
        {
            _adapterName = isController ? "EZLinkCtrlAdapter" : "EZLinkAdapter";
        }

        /// <summary>
        /// Awaits the lock, then does all blocking work (process launches, sleeps, native calls) on
        /// a pool thread. Exceptions from the inner task propagate to the caller, and the finally
        /// block always releases the lock.
        /// </summary>
        public async Task Start(string ipAddress, string subnetMask, string dns = "8.8.8.8")
        {
            await _startLock.WaitAsync();
            try
            {
                // A second Start while running keeps the existing adapter and session and only
                // rewrites the address, so the read loop is not restarted.
                if (_isRunning)
                {
                    var adapterToConfig = _currentAdapterName ?? _adapterName;
                    ConfigureIp(adapterToConfig, ipAddress, subnetMask, dns);
                    OnLog?.Invoke($"[VPN] VIP 已更新: {ipAddress}");
                    return;
                }

                await Task.Run(async () =>
                {
                    try
                    {
                        OnLog?.Invoke("[VPN] 初始化 Wintun 适配器...");

                        // The logger is registered once per process, not once per instance.
                        if (_wintunLoggerCallback == null)
                        {
                            _wintunLoggerCallback = (int level, ulong timestamp, string message) =>
                            {
                                string levelStr = level switch
                                {
                                    (int)WINTUN_LOGGER_LEVEL.WINTUN_LOG_INFO => "INFO",
                                    (int)WINTUN_LOGGER_LEVEL.WINTUN_LOG_WARN => "WARN",
                                    (int)WINTUN_LOGGER_LEVEL.WINTUN_LOG_ERR => "ERROR",
                                    _ => "LOG"
                                };
                                OnLog?.Invoke($"[WINTUN-{levelStr}] {message}");
                            };
                            Wintun.WintunSetLogger(_wintunLoggerCallback);
                        }

                        // Clears leftover adapters whose names carry an underscore suffix on the
                        // base name, such as a name followed by "_1", before the open or create
                        // below.
                        CleanupZombieAdapters();
                        var adapterGuid = _adapterName == "EZLinkCtrlAdapter" ? new Guid("deadbeef-dead-beef-dead-beefdeadbee1") : ADAPTER_GUID;

                        // Opening an existing adapter by name avoids creating a new device; a zero
                        // handle means none could be opened.
                        _adapter = Wintun.WintunOpenAdapter(_adapterName);
                        if (_adapter.Value != IntPtr.Zero)
                        {
                            OnLog?.Invoke($"[VPN] 成功直接复用底层适配器：{_adapterName}");
                        }
                        else
                        {
                            OnLog?.Invoke("[VPN] 未找到健康的可用适配器，准备创建新适配器...");
                            
                            try
                            {
                                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                                // The OS still lists an interface with this name that Wintun could
                                // not open, so it is removed first. The code waits up to 5 s for
                                // PowerShell, then 1 s more, before creating.
                                if (interfaces.Any(ni => ni.Name == _adapterName))
                                {
                                    OnLog?.Invoke($"[VPN] 检测到系统存在僵尸网卡 {_adapterName}，开始强制清理...");
                                    var psi = new System.Diagnostics.ProcessStartInfo
                                    {
                                        FileName = "powershell",
                                        Arguments = $"-NoProfile -Command \"Get-NetAdapter -Name '{_adapterName}' -ErrorAction SilentlyContinue | Remove-NetAdapter -Confirm:$false\"",
                                        CreateNoWindow = true,
                                        UseShellExecute = false
                                    };
                                    using (var removal = System.Diagnostics.Process.Start(psi)) removal?.WaitForExit(5000);
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    OnLog?.Invoke("[VPN] 系统中无历史网卡残留，直接创建...");
                                }
                            }
                            catch (Exception ex)
                            {
                                // A cleanup failure is only logged; creation still goes ahead.
                                OnLog?.Invoke($"[VPN] 清理历史网卡出错 (可忽略): {ex.Message}");
                            }

                            _adapter = Wintun.WintunCreateAdapter(_adapterName, ADAPTER_TYPE, ref adapterGuid);

                            // One retry after a 3 s pause; if the retry also returns zero, the
                            // check below throws.
                            if (_adapter.Value == IntPtr.Zero)
                            {
                                int err = Marshal.GetLastWin32Error();
                                OnLog?.Invoke($"[WARN] 首次创建适配器失败 (LastError={err})，等待系统 PnP 管理器恢复后重试...");
                                Thread.Sleep(3000);
                                OnLog?.Invoke("[VPN] PnP 冷却完成，正在重试创建适配器...");
                                _adapter = Wintun.WintunCreateAdapter(_adapterName, ADAPTER_TYPE, ref adapterGuid);
                            }
                        }

                        _currentAdapterName = _adapterName;
                        if (_adapter.Value == IntPtr.Zero)
                        {
                            // Reads the error left by the last create call; 2 and 5 are the Win32
                            // file-not-found and access-denied codes, and each gets a hint in the
                            // message.
                            int err = Marshal.GetLastWin32Error();
                            string hint = err switch
                            {
                                2 => " (系统找不到指定文件 - 驱动安装被拦截，请检查 360/管家/Defender)",
                                5 => " (拒绝访问 - 请以管理员身份运行)",
                                _ => ""
                            };
                            throw new Exception($"创建 Wintun 适配器失败 (LastError={err}){hint}");
                        }

                        // The address is configured before the session starts, so the adapter is
                        // addressed by the time packets flow.
                        ConfigureIp(_adapterName, ipAddress, subnetMask, dns);

                        // 0x800000 is the ring capacity in bytes: 8,388,608, that is 8 MiB.
                        _session = Wintun.WintunStartSession(_adapter, 0x800000);
                        if (_session == IntPtr.Zero)
                        {
                            int err = Marshal.GetLastWin32Error();
                            throw new Exception($"启动 Wintun 会话失败 (LastError={err})");
                        }

                        // The flag is set before the reader starts, so WritePacket accepts packets
                        // as soon as the read loop can deliver any.
                        _isRunning = true;
                        _cts = new CancellationTokenSource();
                        // The read task captures a local copy, so it keeps its token even after
                        // Stop disposes the CTS and nulls _cts.
                        var cts = _cts;
                        _readTask = Task.Run(() => ReadLoop(cts.Token));

                        OnLog?.Invoke($"[VPN] Wintun 适配器已就绪。IP: {ipAddress}");
                    }
                    catch (Exception ex)
                    {
                        // Rolls back whatever was acquired (session, then adapter), clears the
                        // running flag and rethrows, so a failed Start leaves the instance able to
                        // try again.
                        OnLog?.Invoke($"[ERROR-VPN] 启动失败: {ex.Message}");
                        if (_session != IntPtr.Zero) Wintun.WintunEndSession(_session);
                        _session = IntPtr.Zero;
                        if (_adapter.Value != IntPtr.Zero) Wintun.WintunCloseAdapter(_adapter);
                        _adapter.Value = IntPtr.Zero;
                        _isRunning = false;
                        throw;
                    }
                });
            }
            finally
            {
                _startLock.Release();
            }
        }

        /// <summary>
        /// Best effort: every exception is swallowed. If PowerShell has not exited within 5 s,
        /// reading ExitCode throws InvalidOperationException, which the empty catch also absorbs,
        /// so the success log is skipped.
        /// </summary>
        private void CleanupZombieAdapters()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = $"-NoProfile -Command \"Get-NetAdapter -Name '{_adapterName}_*' -ErrorAction SilentlyContinue | Remove-NetAdapter -Confirm:$false\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                
                using var process = System.Diagnostics.Process.Start(psi);
                process?.WaitForExit(5000);
                
                if (process?.ExitCode == 0)
                {
                    OnLog?.Invoke("[VPN] 已清理遗留的僵尸适配器");
                }
            }
            catch { }
        }

        /// <summary>
        /// Works in two steps. First, netsh sets the static IPv4 address; ArgumentList passes each
        /// argument separately, so the name and the address are quoted individually. Second, one
        /// PowerShell script marks the network Private, sets MTU 1420, flushes the destination and
        /// ARP caches, and adds the inbound allow rule.
        /// </summary>
        public void ConfigureIp(string adapterName, string ip, string mask, string dns)
        {
            OnLog?.Invoke($"[VPN] 配置 IP ({adapterName}): {ip}/{mask}...");
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "netsh",
                ArgumentList = { "interface", "ip", "set", "address", $"name={adapterName}", "static", ip ?? "", mask ?? "" },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using var p = System.Diagnostics.Process.Start(psi);
            // Waits for netsh with no timeout; a nonzero exit is only logged, and the policy step
            // below still runs.
            p?.WaitForExit();
            if (p?.ExitCode != 0) OnLog?.Invoke($"[WARN] IP 配置可能失败 (ExitCode={p?.ExitCode})");

            try
            {
                // Single quotes are doubled for the PowerShell single-quoted literals, and double
                // quotes are removed because the script is wrapped in double quotes on the command
                // line. For example, A'B becomes A''B.
                string safeName = (adapterName ?? "").Replace("'", "''").Replace("\"", "");
                string psCommand = $@"
                Set-NetConnectionProfile -InterfaceAlias '{safeName}' -NetworkCategory Private -ErrorAction SilentlyContinue;
                Set-NetIPInterface -InterfaceAlias '{safeName}' -AddressFamily IPv4 -ErrorAction SilentlyContinue;
                netsh interface ipv4 set subinterface '{safeName}' mtu=1420 store=persistent >$null 2>&1;
                netsh interface ipv4 delete destinationcache >$null 2>&1;
                arp -d * >$null 2>&1;
                if (!(Get-NetFirewallRule -Name 'EZLink-Allow-All' -ErrorAction SilentlyContinue)) {{
                    New-NetFirewallRule -DisplayName 'EZLink-Allow-All' -Direction Inbound -Action Allow -EdgeTraversalPolicy Allow -InterfaceAlias '{safeName}' -Name 'EZLink-Allow-All' -ErrorAction SilentlyContinue;
                }}
            ";
                var psi2 = new System.Diagnostics.ProcessStartInfo { FileName = "powershell", Arguments = $"-NoProfile -Command \"{psCommand}\"", CreateNoWindow = true, UseShellExecute = false };
                using (var policy = System.Diagnostics.Process.Start(psi2)) policy?.WaitForExit(5000);
                OnLog?.Invoke($"[VPN] 已优化网络策略 (私有网络/高优先级/防火墙放行)");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[WARN] 网络策略优化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds an IPv4 route through the given gateway by running route; it returns true only when
        /// the process exits with 0. Null arguments become empty strings.
        /// </summary>
        public bool AddRoute(string destNetwork, string mask, string gateway)
        {
            OnLog?.Invoke($"[VPN] 添加路由: {destNetwork}/{mask} -> {gateway}");
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "route",
                ArgumentList = { "add", destNetwork ?? "", "mask", mask ?? "", gateway ?? "" },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            try
            {
                var p = System.Diagnostics.Process.Start(psi);
                p?.WaitForExit();
                if (p?.ExitCode != 0) OnLog?.Invoke($"[WARN] 路由添加失败 (ExitCode={p?.ExitCode})");
                return p?.ExitCode == 0;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[ERROR] 路由添加异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Drains every packet that is ready, and only when a pass got nothing waits on Wintun's
        /// read event for at most 50 ms. Cancellation or a zeroed session is therefore noticed
        /// within about 50 ms, even on an idle link.
        /// </summary>
        private void ReadLoop(CancellationToken token)
        {
            try
            {
                IntPtr readEvent = Wintun.WintunGetReadWaitEvent(_session);

                while (!token.IsCancellationRequested && _session != IntPtr.Zero)
                {
                    bool receivedAny = false;
                    // Checking _session on each packet lets Stop end the drain mid-batch.
                    while (_session != IntPtr.Zero)
                    {
                        IntPtr packet = Wintun.WintunReceivePacket(_session, out uint size);
                        if (packet == IntPtr.Zero) break;

                        // The packet lives in the ring only until it is released, so it is copied
                        // into an array the handler owns. The handler runs synchronously on this
                        // thread, so a slow handler delays draining.
                        byte[] data = new byte[size];
                        Marshal.Copy(packet, data, 0, (int)size);
                        Wintun.WintunReleaseReceivePacket(_session, packet);
                        OnPacketCaptured?.Invoke(data);
                        receivedAny = true;
                    }

                    if (!receivedAny)
                    {
                        WaitForSingleObject(readEvent, 50);
                    }
                }
            }
            catch (Exception ex) { OnLog?.Invoke($"[ERROR-VPN] 读取循环异常: {ex.Message}"); }
        }

        public void WritePacket(byte[] data) => WritePacket(data, 0, data.Length);

        /// <summary>
        /// Increments the ref count before re-checking _isRunning. Either Stop sees a nonzero count
        /// and waits, or this call sees false and returns without touching the session.
        /// </summary>
        public void WritePacket(byte[] data, int offset, int length)
        {
            if (!_isRunning) return;
            
            Interlocked.Increment(ref _sessionRefCount);
            try
            {
                if (!_isRunning || _session == IntPtr.Zero) return;
                
                IntPtr packet = Wintun.WintunAllocateSendPacket(_session, (uint)length);
                // When the ring is full, allocation returns zero; it is retried up to 3 more times
                // 1 ms apart (4 attempts in all). After that the packet is dropped without a log.
                for (int retry = 0; packet == IntPtr.Zero && retry < 3 && _isRunning; retry++)
                {
                    Thread.Sleep(1);
                    packet = Wintun.WintunAllocateSendPacket(_session, (uint)length);
                }
                
                if (packet == IntPtr.Zero) return;
                
                // Copies length bytes starting at offset into the ring slot; WintunSendPacket then
                // hands the slot to the adapter.
                Marshal.Copy(data, offset, packet, length);
                Wintun.WintunSendPacket(_session, packet);
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[ERROR-VPN] 写入失败: {ex.Message}");
            }
            finally
            {
                Interlocked.Decrement(ref _sessionRefCount);
            }
        }

        /// <summary>
        /// The order matters. The flag is cleared first so that new writes return, then the reader
        /// is cancelled and waited for, so that it no longer touches the session, then writers are
        /// given up to 50 × 10 ms = 500 ms. Only after that is the session ended and the adapter
        /// closed.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;
            _isRunning = false;

            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            try { _readTask?.Wait(); } catch { }
            
            for (int i = 0; i < 50 && _sessionRefCount > 0; i++)
            {
                Thread.Sleep(10);
            }

            if (_session != IntPtr.Zero)
            {
                Wintun.WintunEndSession(_session);
                _session = IntPtr.Zero;
            }

            if (_adapter.Value != IntPtr.Zero)
            {
                try { Wintun.WintunCloseAdapter(_adapter); } catch { }
                _adapter.Value = IntPtr.Zero;
            }

            OnLog?.Invoke("[VPN] wintun 会话已结束并释放网卡句柄");
        }

        /// <summary>
        /// Stop already closes the adapter and zeroes the handle, so the close below runs only if
        /// the handle is still nonzero, as when Stop returned early because the service was not
        /// running.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (_adapter.Value != IntPtr.Zero) 
            { 
                try { Wintun.WintunCloseAdapter(_adapter); } catch { }
                _adapter.Value = IntPtr.Zero; 
            }
        }
    }
}
