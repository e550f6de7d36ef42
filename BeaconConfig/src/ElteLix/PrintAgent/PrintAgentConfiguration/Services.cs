/*
 * Restarts the agent daemon and then the spooler daemon by killing every running process with each
 * daemon's name; nothing here launches them again.
 */
using System.Diagnostics;

using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.PrintAgentConfiguration
{
    /// <summary>
    /// Restart daemons
    /// Matches functions in MainWindowController.cs
    /// </summary>
    public static class Services
    {
        public static void RestartServices()
        {
            RestartGarnoDorDaemon();
            RestartSpoolerServiceDaemon();
        }

        public static void StartServices()
        {
            // They're on a timer, just stopping and starting may miss a new timer period
            RestartServices();
        }

        public static void RestartGarnoDorDaemon()
        {
            RestartDaemonByProcessName("GarnoDor");
        }

        public static void RestartSpoolerServiceDaemon()
        {
            RestartDaemonByProcessName("SpoolerServiceMac");
        }

        private static void RestartDaemonByProcessName(string name)
        {
            // If no process has the name, the loop does nothing; each process object is disposed
            // right after its kill.
            var procs = Process.GetProcessesByName(name);

            foreach (var proc in procs)
            {
                using (proc)
                {
                    Logger.Log($"[MainWindowController.RestartComponents] Restarting {name} (pid:{proc.Id})...");
                    proc.Kill();
                }
            }
        }
    }
}
