// Stand-in of the MPS server: console host of MpsServerStub and CloudConnectorServer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.ManagedPrintServices.Server
{
    internal static class Program
    {
        /// <summary>
        /// Usage: ElteLix.ManagedPrintServices.Server.exe [url=http://127.0.0.1:8090/mps] [data=mps-server-data]
        /// [ws=8091] [code=MPS-REGISTER] [customer=1001]. Console commands: "ping &lt;text&gt;" and
        /// "scan &lt;range&gt; ..." (JSON-RPC to every connected agent), "sessions", "quit".
        /// </summary>
        private static void Main(string[] args)
        {
            var settings = args.Select(arg => arg.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
            string Setting(string name, string fallback) => settings.TryGetValue(name, out string value) ? value : fallback;

            string customerId = Setting("customer", "1001");
            string port = Setting("ws", "8091");
            using (var server = new MpsServerStub(Setting("url", "http://127.0.0.1:8090/mps"), Setting("data", "mps-server-data"), "ws://127.0.0.1:" + port + "/cloudconnector") { CustomerId = customerId, RegistrationCode = Setting("code", "MPS-REGISTER") })
            using (var cloudConnector = new CloudConnectorServer(int.Parse(port), customerId, server.CustomerKeys.PublicKey))
            {
                server.Start();
                MpsServerStub.Log("MPS server stand-in on {0} (registration code '{1}', customer {2}), CloudConnector on {3}, data in {4}", server.ServerUrl, server.RegistrationCode, customerId, cloudConnector.Uri, server.DataFolder);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    foreach (var session in cloudConnector.Sessions)
                    {
                        try
                        {
                            if (words[0] == "ping")
                            {
                                var answer = session.Invoke("Ping", new Dictionary<string, object> { { "message", string.Join(" ", words.Skip(1)) } }, TimeSpan.FromSeconds(30));
                                MpsServerStub.Log("{0}: Ping -> {1}{2}", session.RoutingKey, answer.Result, answer.Error?.Message);
                            }
                            else if (words[0] == "scan")
                            {
                                var request = new Dictionary<string, object> { { "OperationId", Guid.NewGuid() }, { "ScanRanges", words.Skip(1).ToArray() } };
                                var answer = session.Invoke("ScanDevices", new Dictionary<string, object> { { "deviceScanRequest", request } }, TimeSpan.FromSeconds(30));
                                MpsServerStub.Log("{0}: ScanDevices {1} -> {2}", session.RoutingKey, request["OperationId"], answer.Error?.Message ?? "accepted");
                            }
                            else if (words[0] == "sessions")
                            {
                                MpsServerStub.Log("{0}: {1}", session.RoutingKey, string.Join(", ", session.ClientInfo.Select(info => info.Key + "=" + info.Value)));
                            }
                        }
                        catch (Exception ex)
                        {
                            MpsServerStub.Log("{0}: {1}", session.RoutingKey, ex.Message);
                        }
                    }
                }

                if (line == null)
                {
                    // No console (started in the background): serve until the process is ended.
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
            }
        }
    }
}
