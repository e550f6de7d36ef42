using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities
{
    /// <summary>
    /// Windows service control (service control manager, WMI and sc.exe) for the agent and MFP services.
    /// </summary>
    public static class ServiceOperations
    {
        /// <summary>
        /// Starts a service, trying up to <paramref name="tries"/> times and waiting up to
        /// <paramref name="waitTime"/> each time for it to run; throws the last error when it does not.
        /// </summary>
        public static void RobustStart(string serviceName, int tries, TimeSpan waitTime)
        {
            Robust(serviceName, tries, waitTime, ServiceControllerStatus.Running, controller => controller.Start());
        }

        /// <summary>
        /// Stops a service, trying up to <paramref name="tries"/> times; throws the last error when it does not stop.
        /// </summary>
        public static void RobustStop(string serviceName, int tries, TimeSpan waitTime)
        {
            Robust(serviceName, tries, waitTime, ServiceControllerStatus.Stopped, controller => controller.Stop());
        }

        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.Status;
            }
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            try
            {
                return ServiceController.GetServices().Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Logger.LogError("[ServiceOperations] (IsServiceInstalled) Cannot list services. {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The process id of a running service (0 when it does not run).
        /// </summary>
        public static int GetProcessIdByServiceName(string serviceName)
        {
            return Convert.ToInt32(QueryService(serviceName, "ProcessId") ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The command line (executable path) the service runs.
        /// </summary>
        public static string GetServicePathName(string serviceName)
        {
            return QueryService(serviceName, "PathName") as string;
        }

        /// <summary>
        /// Makes the service control manager restart the service after each failure, after <paramref name="delay"/>.
        /// </summary>
        public static void SetServiceRestartOnFailure(string serviceName, TimeSpan delay)
        {
            string milliseconds = ((long)delay.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
            var startInfo = new ProcessStartInfo("sc.exe", $"failure \"{serviceName}\" reset= 86400 actions= restart/{milliseconds}/restart/{milliseconds}/restart/{milliseconds}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"sc.exe failure {serviceName} exited with {process.ExitCode}.");
                }
            }
        }

        private static object QueryService(string serviceName, string property)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM Win32_Service WHERE Name = '{serviceName.Replace("'", "\\'")}'"))
            using (var results = searcher.Get())
            {
                return results.Cast<ManagementBaseObject>().Select(service => service[property]).FirstOrDefault();
            }
        }

        private static void Robust(string serviceName, int tries, TimeSpan waitTime, ServiceControllerStatus wanted, Action<ServiceController> command)
        {
            for (int attempt = 1; attempt <= tries; attempt++)
            {
                try
                {
                    using (var controller = new ServiceController(serviceName))
                    {
                        if (controller.Status != wanted)
                        {
                            if (controller.Status != ServiceControllerStatus.StartPending && controller.Status != ServiceControllerStatus.StopPending)
                            {
                                command(controller);
                            }

                            controller.WaitForStatus(wanted, waitTime);
                        }

                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("[ServiceOperations] Attempt {0}/{1} to bring '{2}' to {3} failed. {4}", attempt, tries, serviceName, wanted, ex.Message);
                    if (attempt == tries)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
