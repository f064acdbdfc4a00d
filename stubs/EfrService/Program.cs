/*
 * Stands in for the EFR fiscal service: runs EfrServer on http://127.0.0.1:<port>/ until the
 * process is killed.
 * Usage: EfrService.exe <port> [--rn-tt]
 */
using System;
using System.Linq;
using System.Threading;

namespace EfrService
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: EfrService.exe <port> [--rn-tt]");
                return 2;
            }

            var server = new EfrServer(args.Contains("--rn-tt"));
            server.Start(port);
            Console.WriteLine($"EfrService listening on http://127.0.0.1:{port}/");

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
