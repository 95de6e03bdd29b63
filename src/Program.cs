/*
 * The start: a console host that creates the services, connects them, and takes typed commands,
 * one public call each, that stand in for the user interface's buttons.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EZLink.Common;
using EZLink.Services;

namespace EZLink
{
    public static class Program
    {
        private const string Usage = "usage: Client <server> <port> [--controller] [--sn <sn>] [--name <name>] [--subnet <cidr>] [--net <id>] [--update-url <url>]";

        public static async Task<int> Main(string[] args)
        {
            // The machine name is the default for both serial and name; --sn and --name replace
            // it.
            var net = new NetworkService { DeviceSN = Environment.MachineName, DeviceName = Environment.MachineName };
            // args[0] is the server and args[1] the port. A bad port, an unknown option or an
            // option missing its value prints the usage and exits with 2.
            if (args.Length < 2 || !int.TryParse(args[1], out int port) || !ReadOptions(args, net))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var ui = new UINotificationService();
            ui.OnShowToast += (title, message, type) => Console.WriteLine($"[toast {type}] {title}: {message}");
            // The console has no dialog to close, so onClose runs right after printing.
            ui.OnShowModal += (title, message, onClose) => { Console.WriteLine($"[modal] {title}\n{message}"); onClose?.Invoke(); };
            net.OnLogEntryAdded += e => Console.WriteLine($"{e.Time} [{e.Type}] {e.Message}");
            net.OnNetworkEvent += (kind, data) => ui.ShowToast("network " + kind, data, kind == "ERROR" || kind == "RESET" ? "error" : "info");
            // A RESET before the connection is up is the server refusing the network at HELLO: join none on the next attempt, as NET_RESET does.
            net.OnNetworkEvent += (kind, data) => { if (kind == "RESET" && !net.IsConnected) net.ActiveNetworkId = ""; };
            net.OnRemoteDesktopPacket += (vip, data) => Console.WriteLine($"[rd] {vip}: {Encoding.UTF8.GetString(data)}");

            // The version reported depends on --controller, which is why options are read first.
            // The check is awaited before any connection is made.
            var update = await new UpdateService().CheckUpdateAsync(net.IsController ? GlobalVariable.ControllerVer : GlobalVariable.ManagedVer);
            if (update.HasUpdate) ui.ShowModal("update " + update.LatestVersion, update.DownloadUrl + "\n" + string.Join("\n", update.Changes));
            else Console.WriteLine(update.Success ? "update check: up to date" : "update check failed");

            net.Start(args[0], port);
            var commands = Commands(net);
            string? line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // The line splits into the command word and the rest. A blank line gives no words
                // and is skipped.
                var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                var command = commands.FirstOrDefault(c => c.Name == words[0]);
                // The rest is split into at most Count pieces, so the last argument keeps its
                // spaces: "remark SN1 hello world" gives ["SN1", "hello world"]. An unknown
                // command finds the default tuple, with a null Name and a Count of 0, and Math.Max
                // keeps the split count at one.
                var rest = words.Length > 1 ? words[1].Split(' ', Math.Max(command.Count, 1), StringSplitOptions.RemoveEmptyEntries) : new string[0];
                if (command.Name == null) Console.WriteLine("commands: " + string.Join(", ", commands.Select(c => c.Name)) + ", quit");
                else if (rest.Length < command.Count) Console.WriteLine($"usage: {command.Name} {command.Args}");
                else command.Run(rest);
            }
            // This is reached at end of input or on quit.
            net.Stop();
            return 0;
        }

        /// <summary>
        /// After --sn, i is advanced before the switch, so args[i - 1] is the option and value its
        /// argument. "--controller" takes no value, and a value-taking option in last place returns
        /// false.
        /// </summary>
        private static bool ReadOptions(string[] args, NetworkService net)
        {
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--controller") { net.IsController = true; continue; }
                if (i + 1 >= args.Length) return false;
                string value = args[++i];
                switch (args[i - 1])
                {
                    case "--sn": net.DeviceSN = value; break;
                    case "--name": net.DeviceName = value; break;
                    case "--subnet": net.ControllerTargetSubnet = value; break;
                    case "--net": net.ActiveNetworkId = value; break;
                    case "--update-url": GlobalVariable.VersionCheckUrl = value; break;
                    default: return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Count is the number of arguments a command needs. For create it is 1, so "create lab
        /// key1" arrives as "lab key1" and is split into a name and an optional key.
        /// </summary>
        private static (string Name, string Args, int Count, Action<string[]> Run)[] Commands(NetworkService net) => new (string, string, int, Action<string[]>)[]
        {
            ("status", "", 0, _ => PrintStatus(net)),
            ("create", "<name> [key]", 1, a => { var nameKey = a[0].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries); net.CreateNetwork(nameKey[0], nameKey.Length > 1 ? nameKey[1] : ""); }),
            ("join", "<id> <key>", 2, a => net.JoinNetwork(a[0], a[1])),
            ("join-open", "<id>", 1, a => net.JoinNetworkOpen(a[0])),
            ("leave", "<id>", 1, a => net.LeaveNetwork(a[0])),
            ("switch", "<id>", 1, a => net.SwitchNetwork(a[0])),
            ("list", "", 0, _ => net.ListNetworks()),
            ("route", "<vip>", 1, a => net.ToggleRoute(a[0]).Wait()),
            ("remark", "<sn> <text>", 2, a => net.TrySetTerminalRemark(a[0], a[1])),
            ("rd", "<vip> <text>", 2, a => net.SendRemoteDesktopPacket(a[0], Encoding.UTF8.GetBytes(a[1]))),
            ("conflict", "<cidr>", 1, a => Console.WriteLine(net.IsSubnetConflictWithLocal(a[0]) ?? "no local address in " + a[0])),
        };

        private static void PrintStatus(NetworkService net)
        {
            Console.WriteLine($"{net.ConnectionStatus}  VIP {net.VirtualIp}  LAN {net.LocalIp}  network '{net.ActiveNetworkId}'  target LAN '{net.TargetLanIp}'");
            Console.WriteLine($"in {net.TotalBytesIn} B ({net.CurrentInSpeed} B/s)  out {net.TotalBytesOut} B ({net.CurrentOutSpeed} B/s)  P2P {net.P2PConnectionCount}  route via '{net.ActiveRouteGateway}'");
            foreach (var p in net.Peers.Values.OrderBy(p => p.VirtualIp))
            {
                Console.WriteLine($"  {p.VirtualIp}  {p.DeviceName}  {p.DeviceSN}  {(p.IsController ? "controller" : "managed")}  {p.Status}" +
                    $"  p2p={(p.IsP2PVerified ? "verified" : "no")}  latency={p.Latency}ms  subnet='{p.RouteSubnet}'{(net.ActiveRouteGateway == p.VirtualIp ? "  [route active]" : "")}");
            }
        }
    }
}
