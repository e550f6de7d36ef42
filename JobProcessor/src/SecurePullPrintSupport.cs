using System;
using System.Diagnostics;
using System.Management;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Components the installer records as removed: a value named after the component under
    /// HKLM\SOFTWARE\ElteLix\InstalledComponents that reads "Uninstalled".
    /// </summary>
    internal static class UninstalledComponents
    {
        public static bool IsUninstalled(string component)
        {
            var value = RegistryOperations.ReadRegistryValue(Constants.RegKeyNameInstalledComponents, component, null);
            return string.Equals(Convert.ToString(value), "Uninstalled", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs a console tool (sc.exe) hidden and waits for it; returns its exit code.
    /// </summary>
    internal static class ProcessHelper
    {
        public static int Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                Log.ReportDebug(5, "[ProcessHelper.Run] {0} {1} exited with {2}", fileName, arguments, process.ExitCode);
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// Where the secure-print driver records the port it created (removed with the deprecated queues).
    /// </summary>
    internal static class PrintServer
    {
        public const string StaticDriverRegKeyName = Constants.RegKeyNameSecurePrintService;
        public const string RegValueNameSecurePortName = "SecurePortName";
    }

    /// <summary>
    /// The print queues of a machine through WMI (Win32_Printer).
    /// </summary>
    internal sealed class ManagementPrinters : IDisposable
    {
        private readonly ManagementScope scope;

        public ManagementPrinters(string machineName)
        {
            scope = new ManagementScope($@"\\{machineName}\root\cimv2");
        }

        public bool PrinterExists(string name) => Find(name) != null;

        public void RemovePrinter(string name) => Find(name)?.Delete();

        private ManagementObject Find(string name)
        {
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM Win32_Printer WHERE Name = '{name.Replace("'", "\\'")}'")))
            {
                foreach (ManagementObject printer in searcher.Get())
                {
                    return printer;
                }
            }
            return null;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The TCP/IP printer ports of a machine through WMI (Win32_TCPIPPrinterPort).
    /// </summary>
    internal sealed class ManagementPortMonitors
    {
        private readonly ManagementScope scope;

        public ManagementPortMonitors(string machineName)
        {
            scope = new ManagementScope($@"\\{machineName}\root\cimv2");
        }

        public void RemovePort(string portName)
        {
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM Win32_TCPIPPrinterPort WHERE Name = '{portName.Replace("'", "\\'")}'")))
            {
                foreach (ManagementObject port in searcher.Get())
                {
                    port.Delete();
                }
            }
        }
    }
}
