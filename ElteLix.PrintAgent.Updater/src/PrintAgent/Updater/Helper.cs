/*
 * Static helpers the updater calls for logging, user notification, file copies and deletions,
 * Windows services and environment checks. InitializeLogging must run first for Logger lines to
 * reach a file. Until InitializeNotificationServer has set the shared NotificationServer,
 * NotifyProgress, NotifyUser and NotifyClose only log or return empty, and NotifyError falls back
 * to the event log or a message box. Files that cannot be replaced while in use are handled with
 * MoveFileEx calls that take effect at the next start. RobustStopService fills a list of dependent
 * services that RobustStartService later starts again, each service getting two attempts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ElteLix.Library;
using ElteLix.PrintAgent.Updater.Notification;
using ElteLix.PrintAgent.Updater.Utilities;
using NativeMethods = ElteLix.PrintAgent.Updater.Utilities.NativeMethods;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// Static helpers of the print agent updater: progress notification, files, services and the
    /// environment checks.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Relative registry path of the per-service keys; IsServiceInstalled appends the service
        /// name to it.
        /// </summary>
        private const string ServicesRegistryKey = @"SYSTEM\CurrentControlSet\Services";
        private const string DiagnosticsFolder = "Diagnostics";
        /// <summary>
        /// Limit for every status wait in StartAndWait and RobustStopService. A service that misses
        /// it makes WaitForStatus throw, which RobustServiceOperation counts as a failed attempt.
        /// </summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Each NotifyProgress advances the step by one against a fixed total of 20.
        /// </summary>
        private static int ProgressCurrent = 0;
        private static int ProgressTotal = 20;

        #region Logging and user notification

        /// <summary>
        /// Until this runs, Logger writes only to the trace listeners. If the AppInfo lookup or the
        /// folder creation throws, the log goes to the temp folder instead.
        /// </summary>
        public static void InitializeLogging(Usage usage)
        {
            string diagnosticsPath;
            try
            {
                diagnosticsPath = GetDiagnosticPath(new AppInfo());
            }
            catch (Exception)
            {
                diagnosticsPath = Path.GetTempPath();
            }

            // The role suffix keeps progress-UI and rollback runs in their own logs.
            var role = usage.RunProgressUI ? "-UI" : (usage.RunRollback ? "-Rollback" : "");
            // RunProgressUI wins over RunRollback. For example, a rollback run whose
            // UpdaterVersion prints as 3.2.1 logs to "PrintAgentUpdater-3.2.1-Rollback.log" in the
            // Diagnostics folder.
            Logger.LogFilePath = Path.Combine(diagnosticsPath, string.Format(CultureInfo.InvariantCulture, "PrintAgentUpdater-{0}{1}.log", UpdaterVersion, role));
            // The session and interactivity recorded here decide how NotifyError reports, so they
            // help explain where an error message went.
            Logger.Log("[Helper](InitializeLogging) Session: {0}, User: {1}, IsInteractive: {2}", Process.GetCurrentProcess().SessionId, Environment.UserName, IsInteractive);
            Logger.Log("[Helper](InitializeLogging) Usage: {0}", usage);
        }

        public static INotificationServer NotificationServer { get; private set; }

        /// <summary>
        /// Only the first call creates a server; later calls keep that instance.
        /// </summary>
        public static void InitializeNotificationServer()
        {
            if (NotificationServer == null)
            {
                NotificationServer = new NotificationServer();
                Logger.Log("[Helper](InitializeNotificationServer) Notification Server initialized");
            }
        }

        public static void NotifyProgress(string message, params object[] args)
        {
            string formatedMessage = GetFormatedMessage(message, args);
            Logger.Log("[Helper](NotifyProgress) {0}", formatedMessage);

            // Interlocked.Increment returns the new count, so the first progress sent is step 1 of
            // 20. The counter advances only while a server exists, so steps logged before
            // initialization are not counted.
            if (NotificationServer != null)
                NotificationServer.NotifyProgress(formatedMessage, Interlocked.Increment(ref ProgressCurrent), ProgressTotal);
        }

        /// <summary>
        /// Asks the progress UI; the answer is the name of the button pressed ("OK", "Cancel"), or
        /// empty when there is no UI to ask.
        /// </summary>
        public static string NotifyUser(string message, int messageStyle)
        {
            // messageStyle is passed on unchanged; NotifyError uses it to pass a MessageBoxIcon
            // value cast to int.
            if (NotificationServer != null)
                return NotificationServer.ShowMessageBox(message, messageStyle);
            return "";
        }

        /// <summary>
        /// Errors go to the progress UI when a server exists. A non-interactive process, such as a
        /// service, writes to the Application event log instead. Any other process shows a timed
        /// message box.
        /// </summary>
        public static void NotifyError(string message, params object[] args)
        {
            string formatedMessage = GetFormatedMessage(message, args);
            Logger.LogError("[Helper](NotifyError) {0}", formatedMessage);
            if (NotificationServer != null)
                NotificationServer.ShowMessageBox(formatedMessage, (int)MessageBoxIcon.Error);
            else if (!IsInteractive)
                WriteEventLog(BrandedApplicationTitle, formatedMessage, EventLogEntryType.Error);
            else
                ShowErrorWhenInteractive(formatedMessage);
        }

        public static void NotifyClose(string extraInformation)
        {
            Logger.Log("[Helper](NotifyClose) {0}", extraInformation);
            if (NotificationServer != null)
                NotificationServer.PostCloseMessage(extraInformation);
        }

        /// <summary>
        /// Logs the message and writes it to the error output, and shows it in a message box that
        /// closes after 20 s when a user can see it.
        /// </summary>
        public static void ShowErrorWhenInteractive(string message, params object[] args)
        {
            string formatedMessage = GetFormatedMessage(message, args);
            Logger.LogError("[Helper](ShowErrorWhenInteractive) {0}", formatedMessage);
            Console.Error.WriteLine(formatedMessage);
            if (IsInteractive)
                Utilities.MessageBoxTimeout.Show(null, formatedMessage, BrandedApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand, 20000);
        }

        public static void WriteEventLog(string source, string message, EventLogEntryType type)
        {
            // The source is registered under the Application log on first use. Nothing here
            // catches a failure, so it reaches the caller of NotifyError.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Application");
            EventLog.WriteEntry(source, message, type);
        }

        private static string GetFormatedMessage(string message, params object[] args)
        {
            // Without arguments the text is used as it is, so braces in a path or an exception
            // message are not parsed as format items.
            if (args == null || args.Length == 0) return message;
            return string.Format(CultureInfo.InvariantCulture, message, args);
        }

        #endregion

        #region Files and folders

        public static string[] GetListFromFile(string filePath)
        {
            // Lines that are empty or only whitespace are dropped, and the others are kept with
            // their own spacing. A missing file throws.
            return File.ReadAllLines(filePath, Encoding.UTF8).Where(line => !String.IsNullOrWhiteSpace(line)).ToArray();
        }

        /// <summary>
        /// Creates the backup folder if needed and opens its manifest, replacing an older one.
        /// </summary>
        public static StreamWriter CreateRollbackVersionFile(string backupPath)
        {
            Directory.CreateDirectory(backupPath);
            // Passing false for append truncates an existing manifest. The caller owns the writer
            // and must dispose it to flush it.
            return new StreamWriter(Path.Combine(backupPath, "manifest.txt"), false, Encoding.UTF8);
        }

        public static void CopyFile(string sourceFilePath, string destinationFilePath)
        {
            string folder = Path.GetDirectoryName(destinationFilePath);
            // A bare file name has an empty directory part, and Directory.CreateDirectory throws
            // on an empty string, so that case is skipped.
            if (!String.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.Copy(sourceFilePath, destinationFilePath, true);
        }

        /// <summary>
        /// Puts a copy beside the destination now and has Windows move it over the destination at
        /// the next start.
        /// </summary>
        public static void CopyFileOnReboot(string sourceFilePath, string destinationFilePath)
        {
            // The copy is placed beside the destination, on the same volume, so the boot-time move
            // is a rename. For example, "agent.dll" gets "agent.dll.pending".
            string pending = destinationFilePath + ".pending";
            CopyFile(sourceFilePath, pending);
            // With both flags, Windows only records the move and performs it at the next start,
            // replacing whatever file is there then. The Win32 error is read right after the
            // failed call so that no other call can overwrite it.
            if (!NativeMethods.MoveFileEx(pending, destinationFilePath, NativeMethods.MOVEFILE_REPLACE_EXISTING | NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT))
                throw new IOException(string.Format(CultureInfo.InvariantCulture, "Cannot schedule the copy of '{0}' on reboot (error {1})", destinationFilePath, System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// True when the file is gone afterwards. With ignoreIOError a file in use gives false
        /// instead of an exception.
        /// </summary>
        public static bool DeleteFile(string filePath, bool ignoreIOError = false)
        {
            // A file that is already missing counts as deleted.
            if (!File.Exists(filePath))
                return true;
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch (IOException e)
            {
                // Only IOException is handled. An UnauthorizedAccessException, for example for a
                // read-only file, still propagates whatever the flag says.
                if (!ignoreIOError)
                    throw;
                Logger.Log("[Helper](DeleteFile) Cannot delete '{0}': {1}", filePath, e.Message);
                return false;
            }
        }

        public static void DeleteFileOnReboot(string filePath)
        {
            // A null new name with DELAY_UNTIL_REBOOT schedules a deletion at the next start.
            // Unlike CopyFileOnReboot, a failure here is only logged.
            if (!NativeMethods.MoveFileEx(filePath, null, NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT))
                Logger.LogError("[Helper](DeleteFileOnReboot) Cannot schedule the deletion of '{0}' (error {1})", filePath, System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Moves the file out of the way to "name.ext.&lt;ticks&gt;", which a loaded library allows.
        /// </summary>
        public static void RenameFileUnique(string filePath)
        {
            // A missing file is ignored. File.Move throws if the target name exists, which the UTC
            // tick suffix makes unlikely.
            if (File.Exists(filePath))
                File.Move(filePath, filePath + "." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        public static bool FileExist(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool DirectoryExist(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        public static void SetFileAttribute(string filePath, FileAttributes attributes)
        {
            File.SetAttributes(filePath, attributes);
        }

        public static bool FileHasProductVersion(string filePath, out Version version)
        {
            // GetVersionInfo throws for a missing file, so in practice the null check below only
            // guards the call.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
            version = null;
            // Version.TryParse needs two to four numeric parts. "1.2.3" gives 1.2.3, while "1" or
            // "1.2-beta" give false and leave version null.
            return fvi != null && Version.TryParse(fvi.ProductVersion, out version);
        }

        /// <summary>
        /// The agent's Diagnostics folder, where the update history is kept; the temp folder when the
        /// agent has no data path.
        /// </summary>
        public static string GetDiagnosticPath(AppInfo appInfo)
        {
            // In that case there is no Diagnostics subfolder; the temp folder is used as it is.
            if (appInfo == null || String.IsNullOrEmpty(appInfo.ApplicationDataPath))
                return Path.GetTempPath();

            string path = Path.Combine(appInfo.ApplicationDataPath, DiagnosticsFolder);
            // CreateDirectory does nothing when the folder exists. It can throw, which
            // InitializeLogging catches.
            Directory.CreateDirectory(path);
            return path;
        }

        #endregion

        #region Processes and services

        public static Process GetProcessById(int processId)
        {
            // Ids of zero or less give null, so the 0 and -1 codes from GetProcessIdByServiceName
            // can be passed straight in.
            if (processId <= 0)
                return null;
            try
            {
                // Process.GetProcessById throws ArgumentException when no process has the id, for
                // example after it has exited.
                return Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The process id of a running service, 0 when it runs in no process, -1 when it cannot be
        /// looked up.
        /// </summary>
        public static int GetProcessIdByServiceName(string serviceName)
        {
            try
            {
                // The name becomes a quoted WQL string literal. Its single quotes are escaped with
                // a backslash, and a null name becomes empty.
                var query = new SelectQuery("Win32_Service", string.Format(CultureInfo.InvariantCulture, "Name = '{0}'", (serviceName ?? "").Replace("'", "\\'")));
                using (var searcher = new ManagementObjectSearcher(query))
                using (var services = searcher.Get())
                {
                    // Only the first match is used. WMI returns ProcessId as a boxed uint, hence
                    // the double cast. A stopped service reports 0.
                    foreach (ManagementObject service in services)
                        return (int)(uint)service["ProcessId"];
                }
                // No matching service also gives 0, the same as a stopped service.
                return 0;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[Helper](GetProcessIdByServiceName) Failed to get process id of service {0}", serviceName);
                return -1;
            }
        }

        public static bool TerminateProcessById(int processId)
        {
            try
            {
                // A zero handle means the process is gone or access was refused; both give false.
                IntPtr process = NativeMethods.OpenProcess(NativeMethods.PROCESS_TERMINATE, false, processId);
                if (process == IntPtr.Zero)
                    return false;
                try
                {
                    // The process ends with exit code 1. The handle is closed in the finally block
                    // whether the termination succeeded or not.
                    return NativeMethods.TerminateProcess(process, 1);
                }
                finally
                {
                    NativeMethods.CloseHandle(process);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[Helper](TerminateProcessById) Failed to terminate process {0}", processId);
                return false;
            }
        }

        /// <summary>
        /// A service is installed when the service control manager keeps a key for it.
        /// </summary>
        public static bool IsServiceInstalled(string serviceName)
        {
            // An empty or null name gives false without a registry lookup.
            return !String.IsNullOrEmpty(serviceName) && RegistryOperations.DoesRegistryKeyExist(ServicesRegistryKey + "\\" + serviceName);
        }

        public static void UninstallService(string serviceName)
        {
            // The name is quoted for sc.exe; no window is shown and no shell is used.
            using (var sc = Process.Start(new ProcessStartInfo("sc.exe", string.Format(CultureInfo.InvariantCulture, "delete \"{0}\"", serviceName)) { UseShellExecute = false, CreateNoWindow = true }))
            {
                // When the wait times out, the || short-circuits and ExitCode, which cannot be
                // read on a running process, is never touched. A timeout after 30 s or a non-zero
                // exit code throws.
                if (!sc.WaitForExit(30000) || sc.ExitCode != 0)
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to uninstall service {0}", serviceName));
            }
        }

        /// <summary>
        /// Stops the service and, through it, its dependents; the dependents that were running are
        /// added to dependentServicesStopped so RobustStartService can bring them back. Two tries.
        /// </summary>
        public static void RobustStopService(string serviceName, List<string> dependentServicesStopped)
        {
            // The dependents are recorded before the stop. ServiceController.Stop also stops them,
            // so this list is the only record of what was running. The duplicate check keeps the
            // list clean when the second attempt runs this lambda again or the same list is reused
            // across calls.
            RobustServiceOperation(serviceName, service =>
            {
                foreach (var dependent in service.DependentServices.Where(d => d.Status != ServiceControllerStatus.Stopped))
                {
                    if (!dependentServicesStopped.Contains(dependent.ServiceName))
                        dependentServicesStopped.Add(dependent.ServiceName);
                }
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    // A service that is already stopping is not sent another Stop; the code only
                    // waits for it.
                    if (service.Status != ServiceControllerStatus.StopPending)
                        service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
            });
        }

        /// <summary>
        /// The main service starts first, then its dependents in the recorded order, because a
        /// dependent cannot run without it. A dependent that still fails after its two attempts
        /// throws, and the ones after it are not started.
        /// </summary>
        public static void RobustStartService(string serviceName, List<string> dependentServicesToStart)
        {
            RobustServiceOperation(serviceName, StartAndWait);
            foreach (var dependent in dependentServicesToStart)
                RobustServiceOperation(dependent, StartAndWait);
        }

        private static void StartAndWait(ServiceController service)
        {
            // A service that is already starting is not sent another Start; the code only waits
            // for it.
            if (service.Status != ServiceControllerStatus.Running)
            {
                if (service.Status != ServiceControllerStatus.StartPending)
                    service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }
        }

        /// <summary>
        /// The operation gets at most two attempts: a first failure is logged, and a second one is
        /// rethrown with its own stack. Each attempt uses a new ServiceController, so the status is
        /// read fresh. An unknown service name fails when its status is first read, so it also
        /// fails twice and then throws.
        /// </summary>
        private static void RobustServiceOperation(string serviceName, Action<ServiceController> operation)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var service = new ServiceController(serviceName))
                    {
                        operation(service);
                        return;
                    }
                }
                catch (Exception e)
                {
                    if (attempt >= 2)
                        throw;
                    Logger.LogError("[Helper](RobustServiceOperation) Service {0}, attempt {1}: {2}", serviceName, attempt, e.Message);
                }
            }
        }

        #endregion

        #region Environment

        /// <summary>
        /// Under UAC a token that is not elevated does not report the Administrator role, so an
        /// administrator account that is not elevated gets false.
        /// </summary>
        public static bool IsAdminUser
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        public static bool IsSystemAccount
        {
            get { return WindowsIdentity.GetCurrent().IsSystem; }
        }

        public static bool IsInteractive
        {
            // This is false for a process without a visible desktop, such as a service.
            // NotifyError and ShowErrorWhenInteractive use it to choose between a message box and
            // the event log.
            get { return SystemInformation.UserInteractive; }
        }

        public static string BrandedApplicationTitle
        {
            get { return Utilities.BrandingHelper.GetBrandedName("Updater"); }
        }

        /// <summary>
        /// Windows 7 SP1 (NT 6.1.7601) or later. A system that is not Windows NT has no Windows
        /// prerequisite to meet, as Common.IsSupportedOs lets an unknown system through.
        /// </summary>
        public static bool CheckWindowsPrerequisite()
        {
            OperatingSystem os = Environment.OSVersion;
            Logger.Log("[Helper](CheckWindowsPrerequisite) OS = '{0}'.", os);
            // The full versions are compared: 6.1.7600 gives false, while 6.1.7601 and 6.2.9200
            // give true. Windows reports four parts, such as 6.1.7601.0, which compares at least
            // equal to the three-part 6.1.7601.
            return os.Platform != PlatformID.Win32NT || os.Version >= new Version(6, 1, 7601);
        }

        public static bool IsTerminalServiceMultiUserAndNotInstallmode()
        {
            return false;
        }

        /// <summary>
        /// Records the version now installed where AppInfo reads it.
        /// </summary>
        public static void SetAgentInstallVersion(Version version)
        {
            // version.ToString writes only the parts the Version holds, so 3.2.1 is stored as
            // "3.2.1". A null version throws.
            RegistryOperations.WriteRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameVersion, version.ToString(), Microsoft.Win32.RegistryValueKind.String, true);
        }

        /// <summary>
        /// The product version of the updater program.
        /// </summary>
        public static Version UpdaterVersion
        {
            get
            {
                // GetEntryAssembly is null when the process was not started from a managed
                // executable, so the assembly holding this code is used instead.
                Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                Version version;
                // The file's product version is tried first. For example, "3.2.1" gives 3.2.1.
                // When it does not parse, the assembly version is used.
                return Utility.TryParseVersion(FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion, out version) ? version : assembly.GetName().Version;
            }
        }

        #endregion
    }
}
