/*
 * Gathers the updater's shared static operations: logging setup, user notification, OS
 * prerequisite checks, Windows service and scheduled-task control, and thin file-system and
 * process wrappers. Notification goes through a NotificationServer that exists only after
 * InitializeNotificationServer. Before then, progress is only logged and errors fall back to a
 * timed message box or the Windows event log. OS support checks read PCInfo, whose values are
 * cached after the first read, while CheckWindowsPrerequisite reads Environment.OSVersion
 * directly. Progress uses a shared counter incremented atomically, and UpdaterFolderPath is
 * computed once and then cached.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Notification;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Properties;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared;
using ElteLix.Library;
using ServiceOperations = ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities.ServiceOperations;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    /// <summary>
    /// Static helper class with all sorts of shared functionality
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Filled lazily by UpdaterFolderPath and reused afterwards.
        /// </summary>
        private static string updaterFolderPath;

        /// <summary>
        /// Incremented atomically by NotifyProgress and reported against ProgressTotal; nothing
        /// here resets it or caps it at the total.
        /// </summary>
        private static int ProgressCurrent = 0;
        private static int ProgressTotal = 20;

        /// <summary>
        /// These are command-line switches. Usage splits each argument at the first colon and
        /// upper-cases both sides before comparing, so "/rollback" and "/ROLLBACK:x" both match
        /// RollbackArg.
        /// </summary>
        public const string RollbackArg = @"/Rollback";
        public const string RunProgressUIArg = @"/RunProgressUI";
        public const string ShowBalloon = @"/ShowBalloon";

        #region Initialization
        public static void InitializeLogging(string sourcename, string diagFolderPath)
        {
            bool useSyslog = false;
            bool useConsole = false;
            // Syslog and console output are off, and 128 is passed as the line count for the
            // updater log.
            int logLines = 128;

            Logger.InitializeUpdaterLogging(sourcename, diagFolderPath, useSyslog, useConsole, logLines);
        }

        public static void InitializeLogging(Usage usage)
        {
            string diagFolderPath = "none-empty";

            // The placeholder is always overwritten. DiagnosticsPath is assigned on success, and
            // any exception while reading product settings sends logs to the user's temp folder.
            try
            {
                diagFolderPath = GetProductSetting().DiagnosticsPath;
            }
            catch (Exception)
            {
                diagFolderPath = Path.GetTempPath();
            }
            // The UI role wins over Rollback when both switches are present, and a plain update
            // gets no suffix, so a UI run logs as "AgentUpdater-" + version + "-UI".
            var role = usage.RunProgressUI ? "-UI" : (usage.RunRollback ? "-Rollback" : "");

            InitializeLogging(string.Format("AgentUpdater-{0}{1}", UpdaterShared.UpdaterVersion, role), diagFolderPath);
            Log("[Helper](InitLogging) Initial logging succeeded");
            Log("[Helper](InitLogging) Session: {0}, User: {1}, IsInteractive: {2}", Process.GetCurrentProcess().SessionId, Environment.UserName, Helper.IsInteractive);
            Log("[Helper](InitLogging) Usage: {0}", usage);
        }

        public static void Log(string message, params object[] args)
        {
            Logger.Log(message, args);
        }

        public static void LogException(Exception e, string message = "", params object[] args)
        {
            // A null or empty message is replaced by the default exception text, but args are
            // still passed along for formatting.
            if (String.IsNullOrEmpty(message)) message = Strings.MessageExceptionDuringUpdate;
            Logger.LogError(e, message, args);
        }

        #endregion

        #region User notification


        /// <summary>
        /// Null until InitializeNotificationServer runs; every Notify method checks it before use.
        /// </summary>
        public static INotificationServer NotificationServer { get; private set; }

        public static void InitializeNotificationServer()
        {
            // Calling this again does nothing once a server exists.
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

            if (NotificationServer != null)
            {
                // The counter advances only when a server exists, so progress logged before
                // initialization uses no step.
                NotificationServer.NotifyProgress(formatedMessage, Interlocked.Increment(ref ProgressCurrent), ProgressTotal);
            }
        }

        public static string NotifyUser(string message, int messageStyle)
        {
            if (NotificationServer != null)
            {
                return NotificationServer.ShowMessageBox(message, messageStyle);
            }
            // Without a server the caller gets an empty string instead of a user response.
            return "";
        }

        public static void NotifyError(string message, params object[] args)
        {
            string formatedMessage = GetFormatedMessage(message, args);
            int severity = (int)MessageBoxIcon.Error;
            if (NotificationServer != null)
            {
                // Errors fall back in order: the server's message box, then a timed local message
                // box when interactive, then the event log.
                NotificationServer.ShowMessageBox(formatedMessage, severity);
            }
            else // use MessageBox
            {
                if (IsInteractive)
                {
                    // The local message box closes by itself after 20000 ms (20 seconds).
                    Utility.MessageBoxTimeout((IWin32Window)null, formatedMessage, Helper.BrandedApplicationTitle, severity, 20000);
                }
                else // Windows Event Log
                {
                    // Sessions that are not interactive, such as one running as a service, get an
                    // Error entry in the event log instead.
                    UpdaterShared.WriteEventLog(formatedMessage, EventLogEntryType.Error);
                }
            }
        }

        public static void NotifyClose(string extraInformation)
        {
            if (NotificationServer != null)
            {
                NotificationServer.PostCloseMessage(extraInformation);
            }
        }

        public static string GetFormatedMessage(string message, params object[] args)
        {
            // Without args the message is returned unchanged, so literal braces never reach
            // string.Format; with args, ("{0} of {1}", 3, 20) gives "3 of 20".
            if (args.Length == 0) return message;
            return string.Format(CultureInfo.InvariantCulture, message, args);
        }

        public static void ShowErrorWhenInteractive(string message, params object[] args)
        {
            // Unlike NotifyError, nothing is shown or recorded when the session is not
            // interactive.
            if (IsInteractive)
            {
                var formatedMessage = GetFormatedMessage(message, args);
                Utility.MessageBoxTimeout(
                    (IWin32Window)null,
                    formatedMessage,
                    BrandedApplicationTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    20000);
            }
        }

        #endregion

        #region File/Folder operations

        public static ProductSettings GetProductSetting()
        {
            // A new settings object is built on every call; nothing is cached.
            return new ProductSettings(true);
        }

        public static string[] GetListFromFile(string manifestFilePath)
        {
            // Each line of the UTF-8 file becomes one array entry, empty lines included.
            return File.ReadAllLines(manifestFilePath, Encoding.UTF8);
        }
        #endregion

        #region Install and service related helper functions

        public static bool CheckWindowsPrerequisite()
        {
            OperatingSystem os = Environment.OSVersion;

            Logger.Log("[Updater](CheckWindowsPrerequisite) Windows version = '{0}'.", os.Version);

            // Version 6.1.7600 fails and 6.1.7601 or 10.0.x passes; a non-NT platform always
            // fails.
            return (os.Platform == PlatformID.Win32NT) &&
              (os.Version >= new Version(6, 1, 7601)); // Windows 7 SP1 or above
        }

        public static bool IsTerminalServiceMultiUserAndNotInstallmode()
        {
            // Always returns false, whatever the machine state.
            return false;
        }

        public static void EnableTaskSchedule(string taskName, bool enabled)
        {
            // The first format argument is the verb and the second is the task name, for example
            // "Disable monitor check service task schedule X...".
            NotifyProgress("{0} monitor check service task schedule {1}...", enabled ? "Enable" : "Disable", taskName);
            try
            {
                using (TaskService ts = new TaskService())
                {
                    Microsoft.Win32.TaskScheduler.Task task = ts.FindTask(taskName, true);

                    if (task != null)
                    {
                        if (!enabled)
                        {
                            // A running or queued instance is stopped before the task is disabled;
                            // enabling never stops anything.
                            if (task.State == TaskState.Running || task.State == TaskState.Queued)
                            {
                                task.Stop();
                            }
                        }
                        task.Enabled = enabled;

                        NotifyProgress("Successfully {0} monitor check service task schedule", enabled ? "enabled" : "disabled");
                    }
                    else
                    {
                        // A missing task is only logged, and the call still returns normally.
                        Logger.Log("[Updater](EnabledMonitorTaskScheduler) No task ({0}) found.", taskName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the caller continues either way.
                Helper.LogException(ex, "[Updater](InitialUpdater) Failed to {0} monitor check serice task schedule", enabled ? "enable" : "disable");
            }
        }

        public static void RobustStartService(string serviceName)
        {
            ServiceOperations.RobustStart(serviceName, 2, TimeSpan.FromSeconds(60));
        }

        public static void RobustStopService(string serviceName)
        {
            ServiceOperations.RobustStop(serviceName, 2, TimeSpan.FromSeconds(60));
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            return ServiceOperations.IsServiceInstalled(serviceName);
        }

        public static bool IsSupportedOs() // Windows 7 (NT 6.1) or above
        {
            // Only the platforms listed as old are rejected. Unknown, Win7 and every newer value
            // return true, so a failed version detection does not block the update.
            switch (PCInfo.OSPlatformType)
            {
                case PCInfo.OSPlatform.Win9X:
                case PCInfo.OSPlatform.WinNT:
                case PCInfo.OSPlatform.Win2K:
                case PCInfo.OSPlatform.WinXP:
                case PCInfo.OSPlatform.WinServer2K3:
                case PCInfo.OSPlatform.WinVista:
                    return false;
                case PCInfo.OSPlatform.Unknown:
                case PCInfo.OSPlatform.Win10:
                default:
                    return true; // Expecting solution with higher version
            }
        }

        public static bool IsSupportedOsSp()
        {
            // Win7 and Server 2008 R2 need Service Pack 1 or later, and Server 2008 needs Service
            // Pack 2; for example, Win7 with service pack 0 returns false.
            if (PCInfo.OSPlatformType == PCInfo.OSPlatform.Win7 ||
                PCInfo.OSPlatformType == PCInfo.OSPlatform.WinServer2K8R2)
            {
                return PCInfo.OSServicePack >= 1;
            }
            else if (PCInfo.OSPlatformType == PCInfo.OSPlatform.WinServer2K8)
            {
                return !(PCInfo.OSServicePack < 2);
            }
            else
            {
                // Updater does not block the process for unsupported OS now.
                return true;
            }
        }

        public static string GetServicePathName(string serviceName)
        {
            return ServiceOperations.GetServicePathName(serviceName);
        }

        public static bool DirectoryExist(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        public static bool FileExist(string filePath)
        {
            return File.Exists(filePath);
        }

        public static int GetProcessIdByServiceName(string serviceName)
        {
            var pid = 0;
            try
            {
                pid = ServiceOperations.GetProcessIdByServiceName(serviceName);
            }
            catch (Exception e)
            {
                LogException(e, "Failed to get process id of service {0}", serviceName);
                // -1 marks a failed lookup; a successful call returns whatever ServiceOperations
                // reports.
                pid = -1;
            }
            return pid;
        }

        public static Process GetProcessById(int processId)
        {
            Process p = null;
            // A non-positive id returns null without a lookup, and an ArgumentException, raised
            // when no such process is running, also yields null.
            if (processId > 0)
            {
                try
                {
                    p = Process.GetProcessById(processId);
                }
                catch (ArgumentException) { }
            }
            return p;
        }

        public static Process[] GetAllRunningProcesses()
        {
            return Process.GetProcesses();
        }

        public static StreamWriter CreateRollbackVersionFile(string backupPath)
        {
            // Any earlier backup folder is deleted recursively, so each rollback backup starts
            // empty.
            if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }
            Directory.CreateDirectory(backupPath);

            //Create Version file for rollback
            StreamWriter versionWriter = new StreamWriter(Path.Combine(backupPath, Strings.BackupVersionFile), false, Encoding.UTF8);

            // The writer is returned open and overwrites any existing file, so the caller must
            // dispose it to flush and release the file.
            return versionWriter;
        }

        public static void SetFileAttribute(string filePath, FileAttributes attributes)
        {
            File.SetAttributes(filePath, attributes);
        }

        public static bool EnsureParentFolderCreated(string filename)
        {
            try
            {
                string path = Path.GetDirectoryName(filename);

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[Helper] (EnsureFolderCreated) Failed checking/creating parent folders for '{0}'", filename);
                return false;
            }
            return true;
        }

        public static void CopyFile(string sourceFilePath, string newFilePath)
        {
            EnsureParentFolderCreated(newFilePath);
            // An existing target file is overwritten.
            File.Copy(sourceFilePath, newFilePath, true);
        }

        public static void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        public static bool FileHasProductVersion(string filePath, out Version version)
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
            version = null;
            return fvi != null && Version.TryParse(fvi.ProductVersion, out version);
        }

        public static void WriteAllText(string filePath, string contents)
        {
            File.WriteAllText(filePath, contents);
        }

        public static void SetAgentInstallVersion(Version version)
        {
            ProductSettings.SetVersion(version);
        }

        #endregion

        #region Environment properties

        public static bool IsAdminUser
        {
            get
            {
                // Re-evaluated on every read against the current Windows identity.
                WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static bool IsInteractive
        {
            get { return SystemInformation.UserInteractive; }
        }

        public static bool IsSystemAccount
        {
            get { return WindowsIdentity.GetCurrent().IsSystem; }
        }

        public static string BrandedApplicationTitle
        {
            get
            {
                return BrandingHelper.GetBrandedName(Strings.ApplicationTitle);
            }
        }

        public static string UpdaterFolderPath
        {
            get
            {
                if (String.IsNullOrEmpty(updaterFolderPath))
                {
                    // Computed once from the executing assembly's location, then reused while
                    // non-empty.
                    updaterFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                return updaterFolderPath;
            }
        }
        #endregion

        public static string GetExceptionMessage(Exception ex)
        {
            // An UpdateException supplies its Reason description instead of its Message; any other
            // exception returns Message.
            var uex = ex as UpdateException;
            if (uex != null)
            {
                return uex.Reason.Description();
            }

            return ex.Message;
        }
    }
}
