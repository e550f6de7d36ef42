/*
 * Entry point of the macOS print service. It wires platform-specific implementations and
 * configuration providers into ServiceLocator and starts logging. It then either removes the print
 * queues and exits, or runs the service and its domain socket server until Enter is pressed on a
 * terminal or SIGTERM arrives. Shutdown stops the socket server before the service, and
 * IsServiceRunning is true only between the starts and the stops.
 */
using Claunia.PropertyList;
using Mono.Unix;
using Mono.Unix.Native;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SecurePullPrint.Service.Mac
{
    public static class MainClass
    {
        public static bool IsServiceRunning { get; private set; }

        private static void Main(string[] args)
        {
            // spoolerservice might be called in order to get the version
            if (args.Any(x => x == "--version"))
            {
                // Checked before any setup, so printing the version touches no configuration or
                // logs.
                PrintVersion();
                return;
            }

            // Init config, logging, etc
            var registry = new Registry();
            var services = new Services();
            var users = new Users();
            var printers = new Printers();
            var renderer = new Renderer();
            var userScopeStorage = new UserScopeStorage();

            var isRemoveQueuesSwitch = args.Any(x => x == "-removequeues");
            // The -removequeues run logs under its own file name.
            var logFilename = "SecurePrintService" + (isRemoveQueuesSwitch ? "-removequeues" : "");

            ElteLix.PrintAgent.SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreateGarnoDorMachinePassword;
            // Each call of the factory builds a new store, which loads both plist files.
            LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
            LocalConfig.Current.PrintAgentType = ElteLix.PrintAgent.Contracts.PrintAgentType.Mac;
            ElteLix.PrintAgent.SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreateGarnoDorMachinePassword;

            // register services that differ on a per operating system basis
            ServiceLocator.Register(registry, services, users, printers, renderer, userScopeStorage);

            // Logging starts after registration and before the -removequeues branch, so queue
            // removal is logged.
            Logger.InitializeDefaultLogging(logFilename, Settings.LogsFolder);

            if (args.Any(x => x == "-removequeues"))
            {
                printers.RemoveQueues();
                return;
            }

            // Descriptor 0 is standard input; a terminal there means an interactive run, which
            // also logs to the console.
            var isInteractive = Syscall.isatty(0);
            if (isInteractive)
                Logger.AddLogger(new ConsoleLogger(Logger.SourceName));

            var service = new SecurePrintService();
            var domainSocketServer = new DomainSocketServer(service);

            JobReporter.JobReported+=OnJobReported;
            service.Start();
            domainSocketServer.Start();
            // Printers reads this flag when a queue install fails, to log that the service is
            // being restarted.
            IsServiceRunning = true;
            // Runs after both servers have started; the script's output is only logged and a
            // failure doesn't stop the service.
            EnsurePrintSettings();
            if (isInteractive)
            {
                // when running interactively (eg for testing), terminate when 'Enter' key is pressed
                Console.WriteLine("Press 'Enter' key to exit...");
                Console.ReadLine();
            }
            else
            {
                // when run as a daemon, terminate when a SIGTERM signal is received
                using (var shutdownSignal = new UnixSignal(Signum.SIGTERM))
                    shutdownSignal.WaitOne();
            }

            domainSocketServer.Stop();
            service.Stop();
            IsServiceRunning = false;
            Logger.Log($"SecurePrintService stopped.");
        }

        private static void PrintVersion()
        {
            // Prints the file version from this assembly's version resource.
            Console.WriteLine(FileVersionInfo.GetVersionInfo(typeof(MainClass).Assembly.Location).FileVersion);
        }

        private static void EnsurePrintSettings()
        {
            const string script = "/ensure_print_settings.sh";
            string cmdPath = KeyValueStorage.BaseInstallPath + "/GarnoDor/PrinterDrivers";

            Logger.Log("[SpoolerService.EnsurePrintSettings] running " + (cmdPath + script));

            // The script path is quoted for bash so an install path with spaces stays one
            // argument.
            var result = MacHelper.ExecuteCmd("/bin/bash", "\"" + cmdPath + script + "\"", dontThrow: true);

            Logger.Log("[SpoolerService.EnsurePrintSettings] result.stdout: " + result.StdOut);
            Logger.Log("[SpoolerService.EnsurePrintSettings] result.stderr: " + result.StdErr);
        }

        /// <summary>
        /// Runs the sender with -sendSavedJobs on the thread that raised the event and waits for it
        /// with no time limit; any failure, including a nonzero exit, is logged and not rethrown.
        /// </summary>
        private static void OnJobReported(object sender, EventArgs args)
        {
            try
            {
                var  sendJob = Path.Combine(KeyValueStorage.BaseInstallPath, "GarnoDor", "JobSender.app/Contents/MacOS/JobSender");
                MacHelper.ExecuteCmd(sendJob, "-sendSavedJobs", dontThrow: false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[MainClass.OnJobReported] Exception in invoking JobSender -sendSavedJobs.");
            }
        }
    }
}
