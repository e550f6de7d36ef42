// Stand-in of the Print Agent's cloud server: console host of BeaconServerStub.
using System;

namespace ElteLix.PrintAgent.Server
{
    internal static class Program
    {
        /// <summary>
        /// Usage: ElteLix.PrintAgent.Server.exe [http://127.0.0.1:8765/]. POST admin/customers?name=X
        /// returns the InstallConfig.ini text that registers an agent with this server.
        /// </summary>
        private static void Main(string[] args)
        {
            using (var server = new BeaconServerStub(args.Length > 0 ? args[0] : "http://127.0.0.1:8765/"))
            {
                server.Start();
                Console.WriteLine("Server stand-in listening on " + server.BaseUri + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
