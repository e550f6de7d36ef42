// Example host (stand-in for the native Print Agent service host): creates the COM class
// ElteLix.PrintAgent.Interop.PrintAgentInterop in-process and runs Initialize, Start, wait, Stop.
using System;
using System.Threading;
using ElteLix.PrintAgent.Interop;

namespace PrintAgentHost
{
    internal static class Program
    {
        /// <summary>
        /// Usage: PrintAgentHost.exe [machineId:type]. Runs until Enter or Ctrl+C (or stdin closes).
        /// The server URL is the agent's own setting (InstallConfig.ini ServerUrl, or the ServerUrl
        /// value under HKLM\SOFTWARE\ElteLix\PrintAgent).
        /// </summary>
        private static int Main(string[] args)
        {
            IPrintAgentInterop agent = new PrintAgentInterop();
            IKeyValueBag bag = agent.CreateKeyValueBag();
            if (args.Length > 0)
            {
                bag.SetStringValue("MachineIdAndType", args[0]);
                bag.SetStringValue("UseReceivedMachineIdAndType", "true");
            }

            if (!agent.Initialize(bag))
            {
                Console.Error.WriteLine("Initialize failed");
                return 1;
            }
            agent.Start();
            Console.WriteLine("Print Agent started; press Enter to stop.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            agent.Stop();
            Console.WriteLine("Print Agent stopped.");
            return 0;
        }
    }
}
