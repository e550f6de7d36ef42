/*
 * Keeps the Windows secure pull print service in line with the SecurePullPrint setting and watches
 * its upload cache. Start subscribes to settings changes, installs the service through sc.exe and
 * starts it when the setting is on and the service is not running, then enables a one-minute
 * timer. Later settings changes either stop and delete the service or install and start it.
 * Installing requires the service to be absent, the install type to be valid, the release
 * executable to exist and the key file to hold both placeholders. The timer restarts the service
 * when cached files remain but no release process is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    internal sealed class SecurePullPrintManager
    {
        /// <summary>
        /// The instance is created during type initialization and shared process-wide, timer
        /// included.
        /// </summary>
        public static readonly SecurePullPrintManager Instance = new SecurePullPrintManager();

        /// <summary>
        /// The interval is 60000 ms. The timer stays idle until Start enables it, and
        /// System.Timers.Timer raises Elapsed on a thread-pool thread.
        /// </summary>
        private System.Timers.Timer jobUploadMonitoringTimer = new System.Timers.Timer(60000);

        public SecurePullPrintManager()
        {
            jobUploadMonitoringTimer.Elapsed += JobUploadMonitoringTimer_Elapsed;
        }

        public void Start()
        {
            // ReadSettings attaches OnSettingsChanged each time it runs, so two Start calls add
            // the handler twice, while Stop removes only one.
            ReadSettings();
            var securePullPrintEnabled = SettingsManager.Instance.Settings.SecurePullPrint?.Enabled == true;
            var isSecurePullPrintServiceRunning = IsSecurePullPrintServiceRunning();

            // A service that exists but is stopped also lands here: the install step does nothing
            // because the service exists, and the start step then starts it. The timer is enabled
            // afterwards either way, and its handler checks the setting itself.
            if (securePullPrintEnabled)
            {
                if (!isSecurePullPrintServiceRunning)
                {
                    InstallSecurePullPrintService();
                    StartSecurePullPrintService();
                }
            }

            //enable the monitoring of upstream traffic
            jobUploadMonitoringTimer.Enabled = true;
        }

        public void Stop()
        {
            SettingsManager.Instance.SettingsChanged -= OnSettingsChanged;

            jobUploadMonitoringTimer.Stop();
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            var securePullPrintEnabled = SettingsManager.Instance.Settings.SecurePullPrint?.Enabled == true;
            var isSecurePullPrintServiceRunning = IsSecurePullPrintServiceRunning();

            // Only a running service is stopped and then deleted; one that is installed but not
            // running stays installed when the setting turns off.
            if (!securePullPrintEnabled && isSecurePullPrintServiceRunning)
            {
                StopSecurePullPrintService();
                UninstallSecurePullPrintService();
                Log.ReportInfo(20173, "[OnSettingsChanged] Secure Pull Print service is not enabled. Stopping and uninstalling the service.");
            }
            else if (securePullPrintEnabled && !isSecurePullPrintServiceRunning)
            {
                Log.ReportInfo(20172, "[OnSettingsChanged] Secure Pull Print service is now enabled. Installing and starting the service.");
                InstallSecurePullPrintService();
                StartSecurePullPrintService();
            }
        }

        private void JobUploadMonitoringTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Log.ReportDebug(102921, "[OnMonitoringTimer] Start");
            // The cache folder comes from the SecurePrintCachePath application setting.
            // Directory.GetFiles lists files in that folder only, not in subfolders.
            var securePrintCachedFiles = Directory.GetFiles(System.Configuration.ConfigurationManager.AppSettings["SecurePrintCachePath"]); //get a list of the files from the cache directory
            // The process name matches EvritroSecureReleaseService.exe, the binary that the
            // install step registers for the service.
            var PIDs = Process.GetProcessesByName("EvritroSecureReleaseService"); //determines the number of SRS processes

            Log.ReportDebug(102921, $" [OnMonitoringTimer] Currently there are {securePrintCachedFiles.Count()} files in the cache. There are {PIDs.Count()} processes running."); // log the active state of things

            // The restart happens only when the setting is on, at least one cached file exists and
            // no release process is running; otherwise nothing is done.
            if (SettingsManager.Instance.Settings.SecurePullPrint?.Enabled == true && (securePrintCachedFiles.Count() > 0) && (PIDs.Count() == 0)) //if there is at least one file in the cache, but no SRS process is currently running on the computer then we must restart the service to reprocess the cache and upload the job to the right place
            {
                Log.ReportDebug(102921, $"[OnMonitoringTimer] Currently there are files in the cache, but no SRS processes running. Restarting SecurePrintService service..."); // reports that a service restart is going to happen
                StopSecurePullPrintService(); // commands the SecurePrintService to stop
                StartSecurePullPrintService(); // commands the SecurePrintService to start
                Log.ReportDebug(102921, $"[OnMonitoringTimer] SecurePrintService service has been restarted."); // reports successful service restart
            }
        }

        private void ReadSettings()
        {
            SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
            SettingsManager.Instance.InvalidateSettings(false);
        }

        private bool IsValidInstallType()
        {
            // Returns false when the RegisteredRegion component is reported as uninstalled, and
            // that blocks installation.
            if (UninstalledComponents.IsUninstalled(Constants.RegValueRegisteredRegion))
            {
                Log.ReportDebug(20085, "[IsValidInstallType] Invalid install type");
                return false;
            }
            return true;
        }
        

        private bool DoesSecurePullPrintServiceExist()
        {
            // FirstOrDefault gives null when no service has this name; using accepts null and
            // skips Dispose.
            using (var sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SecurePrintServiceName))
            {
                if (sc == null)
                {
                    Log.ReportWarning(20082, $"[DoesSecurePullPrintServiceExist] Unable to detect the presence of {Constants.SecurePrintServiceName}");
                    return false;
                }
                else
                {
                    Trace.WriteLine("DoesSecurePullPrintServiceExist: refresh sc in service running condition");
                    sc.Refresh();

                    // Being in the service list is not enough; the service's registry entry must
                    // also carry an ImagePath value.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Constants.SecurePrintServiceName))
                    {
                        var ipath = key.GetValue("ImagePath");
                        if (ipath == null)
                        {
                            Log.ReportWarning(20082, $"[DoesSecurePullPrintServiceExist] {Constants.SecurePrintServiceName} not found");
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// When the Path value is missing, the empty default makes Path.Combine return the relative
        /// path ElteLix.PrintSpooler\EvritroSecureReleaseService.exe, which resolves against the
        /// process's current directory.
        /// </summary>
        private bool DoesSpoolerServiceExeExist()
        {
            var exePath = (string)RegistryOperations.ReadRegistryValue(Constants.RegKeyNameDistributionAgent, Constants.RegValueNamePath, string.Empty);
            var exe = Path.Combine(exePath, "ElteLix.PrintSpooler", "EvritroSecureReleaseService.exe");

            if (!File.Exists(exe))
            {
                Log.ReportWarning(102836, "[JobProcessor::DoesSpoolerServiceExeExist] exe path does not exist: " + exe);
            }

            return File.Exists(exe);
        }

        private bool DoesSecureKeyExisit()
        {
            // Key.txt under Files in the application data folder must exist and contain both
            // placeholder strings. String.Contains compares ordinally and is case-sensitive, so
            // "#machineguid" would not match.
            var keyPath = (string)RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameApplicationDataPath, string.Empty);
            var keyPathAndFile = Path.Combine(keyPath, "Files", "Key.txt");
            const string machineGuidPlaceHolder = "#machineGuid";
            const string printSourceTrackerPlaceHolder = "#MonitorQueue";

            if (!File.Exists(keyPathAndFile))
            {
                Log.ReportWarning(102836, "[JobProcessor::DoesSecureKeyExisit] secure key path and file not exist: " + keyPathAndFile);
                return false;
            }

            var keyText = File.ReadAllText(keyPathAndFile);
            if (!keyText.Contains(machineGuidPlaceHolder) || !keyText.Contains(printSourceTrackerPlaceHolder))
            {
                Log.ReportWarning(102836, "[JobProcessor::DoesSecureKeyExisit] secure key does not match place holder: " + keyPathAndFile);
                return false;
            }

            return true;
        }

        private bool IsSecurePullPrintServiceRunning()
        {
            using (var sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SecurePrintServiceName))
            {
                // Only Running counts. StartPending, Paused and a missing service all read as not
                // running, so callers may try to install and start again.
                return (sc != null) && (sc.Status == ServiceControllerStatus.Running);
            }
        }

        private void InstallSecurePullPrintService()
        {
            // The checks short-circuit from left to right, so the executable and key checks run
            // only for a missing service with a valid install type.
            if (!this.DoesSecurePullPrintServiceExist() && this.IsValidInstallType() && this.DoesSpoolerServiceExeExist() && this.DoesSecureKeyExisit())
            {
                string path = (string)RegistryOperations.ReadRegistryValue(Constants.RegKeyNameDistributionAgent, Constants.RegValueNamePath, string.Empty);
                string binaryPath = Path.Combine(path, "ElteLix.PrintSpooler", "EvritroSecureReleaseService.exe");
                Log.ReportDebug(20072, "[InstallSecurePullPrintService]");
                // sc.exe needs the space after each "name=" option, and binpath is quoted so a
                // path with spaces stays one argument. The service is created as manual start
                // under LocalSystem, with SecureReleaseServiceName as its display name.
                ProcessHelper.Run("sc.exe", "create ElteLixSecurePullPrintService binpath= \"" + binaryPath + "\" displayname= \"" + Constants.SecureReleaseServiceName + "\" start= demand obj= LocalSystem");
            }
        }

        /// <summary>
        /// Removes the three architecture-specific queues when they exist. Then, only if the secure
        /// port name registry value is set, it removes that port and deletes the value.
        /// </summary>
        private void RemoveSecurePullPrintQueues()
        {
            string machineName = Environment.MachineName;
            using (ManagementPrinters managementPrinters = new ManagementPrinters(machineName))
            {
                string[] deprecatedArchitecturQueues = new string[]
                {
                    "SecureReleaseServiceQueueAmd64",
                    "SecureReleaseServiceQueueX86",
                    "SecureReleaseServiceQueueIA64"
                };

                string[] queues = deprecatedArchitecturQueues;

                foreach (var queue in queues)
                {
                    if (!string.IsNullOrEmpty(queue) && managementPrinters.PrinterExists(queue))
                    {
                        managementPrinters.RemovePrinter(queue);
                    }
                }

                var regKey = PrintServer.StaticDriverRegKeyName;
                var securePortName = (string)RegistryOperations.ReadRegistryValue(regKey, PrintServer.RegValueNameSecurePortName, string.Empty);

                if (!string.IsNullOrEmpty(securePortName))
                {
                    ManagementPortMonitors managementPortMonitors = new ManagementPortMonitors(Environment.MachineName);
                    managementPortMonitors.RemovePort(securePortName);
                    RegistryOperations.DeleteRegistryValueNoThrow(regKey, PrintServer.RegValueNameSecurePortName);
                }
            }
        }

        private void UninstallSecurePullPrintService()
        {
            if (this.DoesSecurePullPrintServiceExist())
            {
                Log.ReportDebug(20072, "[UninstallSecurePullPrintService]");
                ProcessHelper.Run("sc.exe", "delete ElteLixSecurePullPrintService");
            }
        }

        /// <summary>
        /// Acts only on a Stopped service and leaves other states, including StartPending, alone.
        /// After Start it polls once a second, with no time limit, until the status leaves
        /// StartPending.
        /// </summary>
        private void StartSecurePullPrintService()
        {
            using (var sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SecurePrintServiceName))
            {
                if (sc != null)
                {
                    Trace.WriteLine("StartSecurePullPrintService: refresh sc in service start-up");
                    sc.Refresh();

                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        Log.ReportDebug(20072, "[StartSecurePullPrintService]");
                        sc.Start();
                        sc.Refresh();
                        while (sc.Status == ServiceControllerStatus.StartPending)
                        {
                            Thread.Sleep(1000);
                            Trace.WriteLine("StartSecurePullPrintService: refresh sc in service start-up - loop");
                            sc.Refresh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any status other than Stopped triggers Stop, after which it polls once a second until
        /// the status leaves StopPending.
        /// </summary>
        private void StopSecurePullPrintService()
        {
            using (var sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Constants.SecurePrintServiceName))
            {
                if (sc != null)
                {
                    Trace.WriteLine("[StopSecurePullPrintService]: refresh sc in service stop");
                    sc.Refresh();

                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        Log.ReportDebug(20072, "[StopSecurePullPrintService]");
                        sc.Stop();
                        sc.Refresh();
                        while (sc.Status == ServiceControllerStatus.StopPending)
                        {
                            Thread.Sleep(1000);
                            Trace.WriteLine("[StopSecurePullPrintService] refresh sc in service stop - loop");
                            sc.Refresh();
                        }
                    }
                }
            }
        }
    }
}
