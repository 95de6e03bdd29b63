/*
 * Stand-in for the coordination and relay server and its version-check web service, for trying
 * and testing the client where the real server is not to be had.
 *   Server <port> <http-port> [<latest-version> [<change>...]]
 */
using System;
using System.Linq;
using System.Threading;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port) || !int.TryParse(args[1], out int httpPort))
            {
                Console.Error.WriteLine("usage: Server <port> <http-port> [<latest-version> [<change>...]]");
                return 2;
            }
            var latest = args.Length > 2 ? args[2] : "1.0.0";
            new RelayServer().Start(port);
            new VersionCheckService(latest, args.Skip(3).ToArray()).Start(httpPort);
            Console.WriteLine($"listening on TCP/UDP {port}, HTTP {httpPort}; latest version {latest}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
