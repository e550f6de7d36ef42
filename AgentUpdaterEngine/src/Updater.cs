/*
 * Updates an installed agent from the files in the updater folder, or rolls back the update this
 * updater applied. The constructor reads product settings, finds the installed agent service,
 * reads the manifest and looks for MSI packages, then validates all of it; each failure surfaces
 * as an UpdateException. Run then calls Update or Rollback. Update either installs the MSI
 * packages through msiexec, or stops the service and monitor task and copies newer files, backing
 * up each replaced file into a per-version backup folder whose version file Rollback later reads
 * back. Each update or rollback outcome is appended to a history file, and three recorded update
 * failures for the same updater version block further attempts.
 */
using Microsoft.Win32.TaskScheduler;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Integration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using PropertiesStrings = ElteLix.ManagedPrintServices.Client.Agent.Updater.Properties.Strings;
using Task = System.Threading.Tasks.Task;
using AgentConfiguration = ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    /// <summary>
    /// Agent Updater class
    /// </summary>
    internal sealed class Updater
    {
        /// <summary>
        /// Version Information
        /// </summary>
        private AppInfo agentInfo; 

        /// <summary>
        /// Update file list (file path respect to agent installation folder)
        /// </summary>
        private string[] updateFileList;

        /// <summary>
        /// Marker for successed update history
        /// </summary>
        private const string successMark = "Success";

        /// <summary>
        /// Marker for failed update history
        /// </summary>
        private const string failureMark = "Failure";

        /// <summary>
        /// Marker for update action
        /// </summary>
        private const string updateMark = "Update";

        /// <summary>
        /// Marker for rollback action
        /// </summary>
        private const string rollbackMark = "Rollback";

        /// <summary>
        /// Msi package name
        /// </summary>
        private const string msiPackageName = "AgentInstaller.msi";

        /// <summary>
        /// iMfp package name
        /// </summary>
        private const string iMfpPackageName = "Mps.Client.Mfp.Install.msi";

        /// <summary>
        /// Number of update attempts allowed per updater version; ReachMaxUpdateRetryLimit counts
        /// the matching "Failure|Update|&lt;version&gt;|..." history lines, so after the third
        /// recorded failure validation refuses a fourth run.
        /// </summary>
        private const int maxUpdateRetryCount = 3;

        /// <summary>
        /// Session id copied from Usage; within this class it is only stored.
        /// </summary>
        private int initiatorSessionId;

        /// <summary>
        /// Full path of the agent MSI found in the updater folder, or null when none is there; when
        /// set, Update installs through msiexec instead of copying files, and rollback mode is
        /// refused.
        /// </summary>
        private string msiPackageFullPath;

        /// <summary>
        /// Full path of the integration MSI in the updater folder, or null; Update runs it only
        /// when the agent MSI is also present and the integration check reports the client
        /// installed.
        /// </summary>
        private string iMfpPackageFullPath;

        /// <summary>
        /// Folder holding AgentUpdateHistory.txt and AgentServiceFC.log; it is empty until
        /// InitializeUpdater copies it from product settings, which must happen before
        /// ValidateUpdater reads the retry history.
        /// </summary>
        private string diagnosticsPath = "";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="usage"></param>
        /// <exception cref="UpdateException"></exception>
        public Updater(Usage usage)
        {
            // Initialization must come before validation, because ValidateUpdater checks
            // agentInfo, updateFileList, ExistingAgentServiceName and diagnosticsPath, which are
            // all filled by InitializeUpdater; either step throws UpdateException, so no
            // half-built instance is returned.
            IsRollback = usage.RunRollback;
            initiatorSessionId = usage.InitiatorSessionId;

            InitializeUpdater();
            ValidateUpdater();
        }

        /// <summary>
        /// Start updater
        /// </summary>
        public void Run()
        {
            // Failures in either branch are thrown to the caller, so the success message below is
            // only reached when the chosen operation completed.
            if (!IsRollback)
            {
                Update();
            }
            else
            {
                Rollback();
            }
            // No exception indicate the operation successfully
            Helper.NotifyProgress(string.Format(
                PropertiesStrings.Culture,
                PropertiesStrings.UpdateSucceedMessage,
                Helper.BrandedApplicationTitle,
                IsRollback ? "rollbacked" : "updated"));
        }

        #region Private

        /// <summary>
        /// Installs one MSI silently (/qn) without restart and logs it to "&lt;package&gt;.log" in
        /// the temp folder. The install runs on a worker task while this thread prints a dot every
        /// 10 seconds; errors inside the task are stored in errorMessage rather than thrown, and
        /// are rethrown here as UpdateException with UpdateResults.Unknown.
        /// </summary>
        private void RunMsiPackage(string msiPackage)
        {
            var shortPackageName = Path.GetFileName(msiPackage);
            Helper.NotifyProgress("Running msi installer {0}...", shortPackageName);

            string errorMessage = null;
            var t = Task.Factory.StartNew(() => 
            {
                try
                {
                    string logFile = Path.Combine(Path.GetTempPath(), shortPackageName + ".log");
                    // Embedded quotes are doubled so the package and log paths stay single quoted
                    // arguments on the msiexec command line.
                    string arguments = string.Format(
                        " /i \"{0}\" /qn /norestart /l \"{1}\"",
                        msiPackage.Replace("\"", "\"\""),
                        logFile.Replace("\"", "\"\""));
                    using (Process process = Process.Start("msiexec.exe", arguments))
                    {
                        // 300000 ms is 5 minutes; if msiexec is still running after that it is
                        // killed and the run counts as failed.
                        if (process.WaitForExit(300000))
                        {
                            // Any exit code other than SUCCESS fails the step; the message carries
                            // the enum name and the log path, e.g. "<code name>, log file:
                            // <temp>\AgentInstaller.msi.log".
                            var exit = (MsiExitCode)process.ExitCode;
                            if (exit != MsiExitCode.SUCCESS)
                            {
                                errorMessage = string.Format("{0}, log file: {1}", exit, logFile);
                            }
                        }
                        else
                        {
                            errorMessage = "Timed out in running msi installer.";
                            process.Kill();
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
            });

            // Wait returns false every 10 seconds while the task runs; the loop itself has no
            // limit and ends when the task finishes, which the 5-minute wait and kill inside the
            // task bound.
            while (!t.Wait(10000))
            {
                Helper.NotifyProgress("  .");
            }

            // Track msi exit status
            if (errorMessage != null)
            {
                throw new UpdateException(UpdateResults.Unknown, errorMessage);
            }

            Helper.NotifyProgress("Successfully ran msi installer.");
        }

        private void HideRegistrationFromLegacyMsi(bool revertHiding = false)
        {
            // Apply to .Net framework applications only
            if (agentInfo.ApplicationVersion < new Version(1, 6))
            {
                try
                {
                    var regKeyFolder = Path.Combine(agentInfo.ApplicationDataPath, @"Registration\Key.dat");
                    var regKeyBackupFile = regKeyFolder + ".backup";
                    
                    // An older backup is deleted first because File.Move fails when the
                    // destination file already exists.
                    if (File.Exists(regKeyFolder) && !revertHiding)
                    {
                        File.Delete(regKeyBackupFile);
                        File.Move(regKeyFolder, regKeyBackupFile);
                    }
                    else if (File.Exists(regKeyBackupFile) && !File.Exists(regKeyFolder) && revertHiding)
                    {
                        File.Move(regKeyBackupFile, regKeyFolder);
                    }
                }
                catch (Exception ex)
                {
                    Helper.Log("[Updater](HideRegistrationFromLegacyMsi) exception ignored. revertHiding:{0}, exception:{1}", 
                                revertHiding, 
                                ex.Message);
                }
            }
        }

        /// <summary>
        /// Update Agent
        /// </summary>
        /// <exception cref="UpdateException"></exception>
        private void Update()
        {
            // Checks the manifest against both folders, requires a newer updater version, gives
            // the user a chance to cancel, closes agent UI processes, and then takes the MSI path
            // or the file-copy path. Any failure is an UpdateException or a rethrown error; only
            // the file-copy path writes update history.
            UpdateResults result;
            if (DoUpdateFilesMatchManifest(updateFileList, out result))
            {
                // Equal or older updater versions end in VersionMismatch.
                if (UpdaterVersion > agentInfo.ApplicationVersion)
                {
                    Helper.NotifyProgress(
                        "Applying update to current Agent with version {0} to new version {1} ...", 
                        agentInfo.ApplicationVersion.ToString(),
                        UpdaterVersion.ToString());

                    // The user prompt comes before UI apps are closed, so a cancel leaves every
                    // running process untouched.
                    CheckOtherUsersRunningApplications();

                    QuitExistingRunningUIApps();

                    // In MSI mode the integration package runs before the main package; a failure
                    // there throws before the registration key is hidden, so nothing needs
                    // restoring.
                    if (MsiPackageFound)
                    {
                        // If Imfp msi package is found
                        // And iMfp service detected:
                        // 1. Run iMfp upgrade
                        // 2. Run main package upgrade
                        if (iMfpPackageFullPath != null)
                        {
                            // The integration package is only installed when the client
                            // integration reports installed; otherwise its presence is just
                            // logged.
                            if (new MfpClientIntegrationBase().IsMfpClientInstalled)
                            {
                                Helper.NotifyProgress("Applying update to integrated component...");
                                RunMsiPackage(iMfpPackageFullPath);
                            }
                            else
                            {
                                Helper.Log("[Updater.Update] iMfp msi found in the updater's working folder, but iMfp service not detected.");
                            }
                        }

                        // Any failure of the main MSI install restores the hidden registration key
                        // before the original exception is rethrown.
                        try
                        {
                            // Hide registration file in Agent data folder so reinstall file will success
                            HideRegistrationFromLegacyMsi();

                            // Run AgentInstaller.msi
                            RunMsiPackage(msiPackageFullPath);
                        }
                        catch
                        {
                            // Restore registration file in Agent data folder if installation failed
                            HideRegistrationFromLegacyMsi(true);
                            // A bare throw keeps the original exception and stack trace for the
                            // caller.
                            throw;
                        }
                    }
                    else
                    {
                        // Disable Monitor task so it won't mess with the service manually starting/stopping.
                        Helper.EnableTaskSchedule(this.MonitorTaskName, false);

                        // stop service
                        if (EnableAgentService(false))
                        {
                            // The finally block restarts the service and re-enables the monitor
                            // task whether ApplyUpdates succeeded or rolled itself back and
                            // rethrew.
                            try
                            {
                                // apply update
                                ApplyUpdates();
                            }
                            finally
                            {
                                EnableAgentService(true);

                                Helper.EnableTaskSchedule(this.MonitorTaskName, true);
                            }
                        }
                        else
                        {
                            // When the service cannot be stopped the monitor task is re-enabled
                            // before throwing, so the agent keeps being monitored although nothing
                            // was changed.
                            Helper.EnableTaskSchedule(this.MonitorTaskName, true);
                            throw new UpdateException(UpdateResults.CanNotStopServices);
                        }
                    }
                    Helper.NotifyProgress("Update succeeded.");
                }
                else
                {
                    throw new UpdateException(UpdateResults.VersionMismatch);
                }
            }
            else
            {
                // result carries the reason set by DoUpdateFilesMatchManifest, such as a missing
                // source file or a file that cannot be version compared.
                throw new UpdateException(result);
            }
        }

        /// <summary>
        /// Rollback update Agent
        /// </summary>
        /// <exception cref="UpdateException"></exception>
        private void Rollback()
        {
            // Rollback only applies when the installed version equals the updater version, meaning
            // this updater's update is in place. The backup folder and its version file are read
            // before any process is closed, so a missing backup fails without touching the running
            // agent; then the service is stopped, the files restored, the original version
            // committed and a "Success|Rollback" history line written.
            if (UpdaterVersion == agentInfo.ApplicationVersion)
            {
                Helper.NotifyProgress(
                    "Start rolling back current Agent with version {0}",
                    agentInfo.ApplicationVersion.ToString(),
                    UpdaterVersion.ToString());

                // The backup folder name is built from the updater version through the
                // BackupFolderPath format, the same way ApplyUpdates builds it when creating the
                // backup.
                string backupFolderPath = Path.Combine(
                                            agentInfo.InstallPath,
                                            string.Format(PropertiesStrings.BackupFolderPath, UpdaterVersion.ToString()));
                string[] rollbackFileList;
                // Throws RollbackMissingBackup when the folder or version file is missing or its
                // first line is not a version.
                var rollbackOriginalVersion = GetRollbackOriginalVersion(backupFolderPath, out rollbackFileList);

                CheckOtherUsersRunningApplications();

                QuitExistingRunningUIApps();

                Helper.EnableTaskSchedule(this.MonitorTaskName, false);

                if (EnableAgentService(false))
                {
                    try
                    {
                        // RollbackUpdate deletes the backup folder at its end, so a second
                        // rollback for the same version finds no backup and throws
                        // RollbackMissingBackup.
                        RollbackUpdate(backupFolderPath, rollbackFileList);
                        CommitVersion(rollbackOriginalVersion);
                        // If restoring throws, neither the version commit nor this history line
                        // runs; the finally still restarts the service and the exception reaches
                        // the caller.
                        UpdateHistory(true, false);
                    }
                    finally
                    {
                        EnableAgentService(true);
                        Helper.EnableTaskSchedule(this.MonitorTaskName, true);
                    }

                    Helper.NotifyProgress("Rollback succeeded.");
                }
                else
                {
                    Helper.EnableTaskSchedule(this.MonitorTaskName, true);
                    throw new UpdateException(UpdateResults.CanNotStopServices);
                }
            }
            else
            {
                throw new UpdateException(UpdateResults.RollbackVersionMismatch);
            }
        }

        /// <summary>
        /// Initialize Update
        /// </summary>
        /// <exception cref="UpdateException"></exception>
        private void InitializeUpdater()
        {
            // Collects everything later steps rely on: product settings, the diagnostics folder,
            // version and path info, the installed service name, the manifest file list and the
            // paths of any MSI packages.
            Helper.NotifyProgress("Initializing {0}...", Type);

            AgentConfiguration.ProductSettings setting = Helper.GetProductSetting();
            // Without a data path the agent is treated as not installed.
            if (string.IsNullOrEmpty(setting.ApplicationDataPath))
            {
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }
            diagnosticsPath = setting.DiagnosticsPath;

            this.agentInfo = new AppInfo 
            {
                ApplicationDataPath = setting.ApplicationDataPath,
                InstallPath = setting.InstallPath,
                ApplicationVersion = setting.Version,
            };

            // update manifest
            var legacyAgentServices = new[] { "Device Scout Service", @AgentServiceName, "OPS Device Agent Service" };
            // The first installed name in this order wins; if none is installed,
            // ExistingAgentServiceName stays null and ValidateUpdater rejects the run.
            foreach (var svc in legacyAgentServices)
            {
                if (Helper.IsServiceInstalled(svc))
                {
                    this.ExistingAgentServiceName = svc;
                    Helper.Log("[Updater](InitialUpdater) Existing service name: {0}", svc);
                    break;
                }
            }
            // Each manifest line is a path relative to both the updater folder and the install
            // folder; blank lines are dropped.
            this.updateFileList = Helper.GetListFromFile(Path.Combine(Helper.UpdaterFolderPath, PropertiesStrings.UpdateManifestFile))
                                        .Where(f => !string.IsNullOrEmpty(f))
                                        .ToArray();

            // Packages are matched by a case-insensitive name suffix and the first match is taken,
            // so "NewAgentInstaller.msi" would also count as the agent MSI.
            var filesInGetFolder = Directory.GetFiles(Helper.UpdaterFolderPath);
            this.msiPackageFullPath = filesInGetFolder.FirstOrDefault(x => x.EndsWith(msiPackageName, StringComparison.OrdinalIgnoreCase));
            this.iMfpPackageFullPath = filesInGetFolder.FirstOrDefault(x => x.EndsWith(iMfpPackageName, StringComparison.OrdinalIgnoreCase));

            if (msiPackageFullPath != null) { Helper.Log("[Updater](InitialUpdater) AgentInstaller.msi package found."); }
            if (iMfpPackageFullPath != null) { Helper.Log("[Updater](InitialUpdater) iMfpPackageNameFound.msi package found."); }
        }

        /// <summary>
        /// Runs its checks in a fixed order and throws the first failing result: admin rights,
        /// Windows prerequisite, retry limit, non-empty manifest, agent paths and version, install
        /// folder, installed service, terminal-service mode, then mode-specific version rules. It
        /// also removes a trailing backslash from both agent paths.
        /// </summary>
        private void ValidateUpdater()
        {
            Helper.NotifyProgress("Validating {0}...", Type);

            // User is administrator
            if (!Helper.IsAdminUser)
            {
                throw new UpdateException(UpdateResults.LoggedOnUserNotAdministrator);
            }

            // Check whether Windows prerequisite is met
            if (!Helper.CheckWindowsPrerequisite())
            {
                throw new UpdateException(UpdateResults.WindowsPrerequisiteNotMet);
            }

            // Uses diagnosticsPath set by InitializeUpdater to find the history file.
            if (ReachMaxUpdateRetryLimit(UpdaterVersion))
            {
                throw new UpdateException(UpdateResults.ReachMaxUpdateRetryLimit);
            }

            // If update file list is empty
            if (updateFileList == null || updateFileList.Length == 0)
            {
                throw new UpdateException(UpdateResults.MissingUpdateFiles);
            }

            // If agent info validation failed
            if (string.IsNullOrEmpty(agentInfo.ApplicationDataPath))
            {
                Helper.Log("[Updater](ValidateUpdater) AgentInfo application data path is null or empty");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }
            // Trimming the trailing backslash matters for GetRunningAgentProcesses, which compares
            // InstallPath with Path.GetDirectoryName, whose result has no trailing separator.
            agentInfo.ApplicationDataPath = CorrectDirectoryPathString(agentInfo.ApplicationDataPath);

            if (string.IsNullOrEmpty(agentInfo.InstallPath))
            {
                Helper.Log("[Updater](ValidateUpdater) AgentInfo install path is null or empty");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }
            agentInfo.InstallPath = CorrectDirectoryPathString(agentInfo.InstallPath);

            if (agentInfo.ApplicationVersion == null)
            {
                Helper.Log("[Updater](ValidateUpdater) AgentInfo application version is null");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            // If Agent directory doesn't exist
            if (!Helper.DirectoryExist(agentInfo.InstallPath))
            {
                Helper.Log("[Updater](ValidateUpdater)Agent application install directory({0}) doesn't exist", agentInfo.InstallPath);
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            // If Agent service is not installed
            if (ExistingAgentServiceName == null)
            {
                Helper.Log("[Updater](ValidateUpdater)Agent service({0}) is not installed", AgentServiceName);
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            // Check if terminal service is in Multi User and not in install mode. Can't update in this mode.
            // http://msdn.microsoft.com/en-us/library/aa927795.aspx - New Application Compatibility and Deployment Features 
            if (Helper.IsTerminalServiceMultiUserAndNotInstallmode())
            {
                throw new UpdateException(UpdateResults.TerminalServiceInExecuteMode);
            }

            // MSI-based updates cannot be rolled back here, so finding the agent MSI in rollback
            // mode fails with RollbackVersionMismatch.
            if (IsRollback)
            {
                if (MsiPackageFound)
                {
                    // We can't rollback when we found AgentInstaller.msi - msi based update will be rolled back by msi itself
                    throw new UpdateException(UpdateResults.RollbackVersionMismatch);
                }
            }
            else
            {
                // Update mode needs a strictly newer updater version; with an MSI the difference
                // must also lie in major, minor or build, not only in revision.
                if (agentInfo.ApplicationVersion >= UpdaterVersion)
                {
                    throw new UpdateException(UpdateResults.VersionMismatch);
                }

                if (MsiPackageFound && !IsMsiMajorUpgrade(agentInfo.ApplicationVersion, UpdaterVersion))
                {
                    throw new UpdateException(UpdateResults.MsiModeOnlyMajorUpgradeSupported);
                }
            }
        }

        private bool IsMsiMajorUpgrade(Version oldVer, Version newVer)
        {
            oldVer = new Version(oldVer.Major, oldVer.Minor, oldVer.Build);
            newVer = new Version(newVer.Major, newVer.Minor, newVer.Build);
            return newVer > oldVer;
        }

        /// <summary>
        /// Removes at most one trailing backslash, e.g. "C:\Program Files\Agent\" becomes
        /// "C:\Program Files\Agent".
        /// </summary>
        private string CorrectDirectoryPathString(string path)
        {
            if (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            return path;
        }

        private Version GetRollbackOriginalVersion(string backupFolderPath, out string[] rollbackFileList)
        {
            var versionFile = Path.Combine(backupFolderPath, PropertiesStrings.BackupVersionFile);
            Version rollbackOriginalVersion = null;
            if (Helper.DirectoryExist(backupFolderPath) && Helper.FileExist(versionFile))
            {
                string[] listFromFile = Helper.GetListFromFile(versionFile)
                                                .Where(f => !string.IsNullOrEmpty(f))
                                                .ToArray();

                int length = listFromFile.Length;
                if (length > 0 && Version.TryParse(listFromFile[0], out rollbackOriginalVersion))
                {
                    // When only the version line exists the list is empty, and rollback then only
                    // commits the version and deletes the backup folder.
                    rollbackFileList = new string[length - 1];
                    Array.Copy(listFromFile, 1, rollbackFileList, 0, length - 1);
                    return rollbackOriginalVersion;
                }
                throw new UpdateException(UpdateResults.RollbackMissingBackup);
            }
            throw new UpdateException(UpdateResults.RollbackMissingBackup);
        }

        /// <summary>
        /// Check the other running users running applications
        /// </summary>
        private void CheckOtherUsersRunningApplications()
        {
            // Any agent process running from the install folder, other than the service and this
            // updater, triggers an OK/Cancel prompt. Only a reply equal to "Cancel", ignoring
            // case, aborts with UpdateCancelledByUser; if the prompt itself throws, the update
            // continues.
            if (GetRunningAgentProcesses().Any())
            {
                Helper.NotifyProgress("Found other running application");

                var response = true; // true will continue and false will stop the process
                try
                {
                    response = string.Compare(
                                Helper.NotifyUser(
                                    PropertiesStrings.HasOtherUserMessage,
                                    MsgBoxButtons.OkCancel),
                                "Cancel",
                                StringComparison.OrdinalIgnoreCase) != 0;
                }
                catch { }

                if (!response)
                {
                    Helper.Log("[Updater](CheckOtherUserRunningApplications) Update was cancelled by user during pre-check file in use.");
                    throw new UpdateException(UpdateResults.UpdateCancelledByUser);
                }
            }
        }

        /// <summary>
        /// Quit existing running UI apps
        /// </summary>
        private void QuitExistingRunningUIApps()
        {
            // Asks running agent processes to exit by themselves first and only force closes the
            // ones still running afterwards.
            Helper.NotifyProgress("Checking running Agent UI applications...");

            Process[] processList;
            if (!CloseRunningUIApplications(out processList))
            {
                KillExistingRunningUIApps(processList);
            }
        }

        /// <summary>
        /// Signals the named global shutdown event, then re-checks for agent processes every 2
        /// seconds up to 15 times, about 30 seconds. Returns true when none remain; the out array
        /// holds the processes still running, which the kill step then handles.
        /// </summary>
        private bool CloseRunningUIApplications(out Process[] existingProcesses)
        {
            Helper.NotifyProgress("Waiting for all running processes to close...");

            ShutdownEventHandler.SignalShutdown("Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-ShutdownEvent");
            existingProcesses = GetRunningAgentProcesses().ToArray();

            int tries = 15;
            // The post-decrement lets tries values 15 down to 1 pass, giving at most 15 sleeps.
            while (existingProcesses.Length > 0 && tries-->0)
            {
                Thread.Sleep(2000);
                existingProcesses = GetRunningAgentProcesses().ToArray();
            }
            return existingProcesses.Length == 0;
        }

        /// <summary>
        /// For each remaining process, sends a close message to its main window; if that returns
        /// false, such as when it has no main window, the process is killed at once, otherwise it
        /// gets 10 seconds to exit before being killed. Any exception stops the loop and becomes
        /// FileInUsePreCopyCheckFailed.
        /// </summary>
        private void KillExistingRunningUIApps(Process[] processList)
        {
            Helper.NotifyProgress("Force closing all running Agent processes...");
            try
            {
                foreach (var p in processList)
                {
                    Helper.Log("[Updater](KillExistingRunningUIApps) Close running Agent process {0}", p.ProcessName);

                    bool force = false;

                    // A process that exited in the meantime keeps force false, and WaitForExit
                    // then returns true at once, so it is not killed.
                    if (!p.HasExited)
                    {
                        force = !p.CloseMainWindow();
                        Helper.Log("[Updater](KillExistingRunningUIApps) Send close message to the application window with result {0}", force);
                    }

                    if (!force)
                    {
                        Helper.Log("[Updater](KillExistingRunningUIApps) Send close message to the application window start waiting for application exit");
                        force = !p.WaitForExit(ProcessWaitExitTotalMilliSeconds);
                    }

                    if (force)
                    {
                        Helper.Log("[Updater](KillExistingRunningUIApps) Kill running process {0}", p.ProcessName);
                        this.KillProcess(p);
                    }

                    Helper.Log("[Updater](KillExistingRunningUIApps) Process {0} closed", p.ProcessName);
                }

                Helper.Log("[Updater](KillExistingRunningUIApps) Force close all running Agent processes succeeded.");
            }
            catch (Exception e)
            {
                Helper.LogException(e, "[Updater](KillExistingRunningUIApps) Failed to force clos running Agent processes.");
                throw new UpdateException(UpdateResults.FileInUsePreCopyCheckFailed);
            }
        }

        /// <summary>
        /// Get running Agent processes
        /// </summary>
        private IEnumerable<Process> GetRunningAgentProcesses()
        {
            // Keeps only processes whose executable sits directly in the install folder, not in a
            // subfolder, and excludes the agent service and this updater. The process list and the
            // two ids are fixed at call time, but Where is lazy, so the filter runs each time the
            // result is enumerated.
            Process[] processList = Helper.GetAllRunningProcesses();
            var serviceId = GetAgentServicePID(ExistingAgentServiceName);
            var updaterPId = Process.GetCurrentProcess().Id;

            return processList.Where(p =>
            {
                try
                {
                    // Reading MainModule throws for processes that cannot be inspected or have
                    // exited; the catch treats them as non-agent processes.
                    var path = p.MainModule.FileName;
                    var dir = Path.GetDirectoryName(path);
                    return !string.IsNullOrEmpty(path) &&
                            agentInfo.InstallPath.Equals(Path.GetDirectoryName(path), StringComparison.OrdinalIgnoreCase) &&
                            p.Id != serviceId &&
                            p.Id != updaterPId;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Turns start or stop failures into a false result instead of an exception. A failed start
        /// is also written to the Windows event log, since at that point the agent is left stopped
        /// after the update.
        /// </summary>
        private bool EnableAgentService(bool enabled)
        {
            bool succeeded = false;
            try
            {
                if (enabled)
                {
                    StartAgentService();
                }
                else
                {
                    StopAgentService();
                }
                succeeded = true;
            }
            catch (Exception ex)
            {
                Helper.LogException(ex, "Failed to {0} Agent service", enabled ? "start" : "stop");
                if (enabled)
                {
                    UpdaterShared.WriteEventLog("Failed to start the Agent Service after application update.", EventLogEntryType.Error);
                }
            }
            return succeeded;
        }

        private void StartAgentService()
        {
            // The progress message is shown before the start attempt, so it appears even when
            // starting fails.
            Helper.NotifyProgress("Starting Agent service...");

            // The service is restarted by the same installed name that was found at startup and
            // used to stop it.
            Helper.RobustStartService(ExistingAgentServiceName);
        }

        /// <summary>
        /// First asks the service to stop; whether or not that worked, it then looks up the
        /// service's process. After a clean stop it waits up to 60 seconds for the process to exit;
        /// after a failed stop or a timeout it kills the process. Only a failure of this second
        /// step throws CanNotStopServices.
        /// </summary>
        private void StopAgentService()
        {
            Helper.NotifyProgress("Stopping Agent service...");
            
            var failed = false;
            var serviceName = ExistingAgentServiceName;
            // stop Agent service first
            try
            {
                Helper.RobustStopService(serviceName);

                Helper.NotifyProgress("Agent service successfully stopped");
            }
            catch (Exception ex)
            {
                Helper.LogException(ex, "[Updater](StopAgentService) Failed to stop Agent service");
                failed = true;
            }

            // kill Agent service
            Process process = GetAgentServiceProcess(serviceName);
            try
            {
                // A null process means no process was found for the service, which is treated as
                // already exited.
                if (process != null)
                {
                    if (!failed)
                    {
                        Helper.Log("[Updater](StopAgentService) Wait Agent service process to exit");
                        failed = !process.WaitForExit((int)TimeSpan.FromSeconds(60).TotalMilliseconds);
                        Helper.Log("[Updater](StopAgentService) Agent service process has exited {0}", !failed ? "successfully" : "unsuccessfully");
                    }

                    if (failed)
                    {
                        Helper.Log("[Updater](StopAgentService) Force close Agent service's process (processId:{0})", process.Id.ToString());

                        this.KillProcess(process);

                        Helper.Log("[Updater](StopAgentService) Force close Agent service's process succeeded.");
                    }
                }
                else
                {
                    Helper.Log("[Updater](StopAgentService) Agent service process has exited successfully"); 
                }
            }
            catch (Exception ex)
            {
                Helper.LogException(ex, "[Updater](StopAgentService) Failed to force close Agent service {0}", serviceName);
                throw new UpdateException(UpdateResults.CanNotStopServices);
            }
        }

        /// <summary>
        /// Copies each manifest file whose installed copy is missing, has no product version, or
        /// has a lower product version than the new file, backing up the old copy first. Each
        /// copied file is written to the rollback version file and to backupFileList. On any
        /// exception it writes failure history and the attention marker, restores the files copied
        /// so far, and rethrows.
        /// </summary>
        private void ApplyUpdates()
        {
            Helper.NotifyProgress("Applying updates...");
            // The backup folder lies under the install folder and is named with the updater
            // version, so a later Rollback built from the same version finds it.
            string backupFolderPath = Path.Combine(
            agentInfo.InstallPath,
            string.Format(PropertiesStrings.BackupFolderPath, UpdaterVersion.ToString()));
            List<string> backupFileList = new List<string>();

            Thread.Sleep(500);
            try
            {
                // The version file lists the original version first and then each file actually
                // copied, which is the format GetRollbackOriginalVersion reads back.
                using (var writer = Helper.CreateRollbackVersionFile(backupFolderPath))
                {
                    // write the original version as the first string in the backup version file
                    writer.WriteLine(agentInfo.ApplicationVersion.ToString());

                    foreach (var file in updateFileList)
                    {
                        var destination = Path.Combine(agentInfo.InstallPath, file);
                        var source = Path.Combine(Helper.UpdaterFolderPath, file);

                        var copy = !Helper.FileExist(destination);
                        if (!copy)
                        {
                            Version sourceVersion = null, destinationVersion = null;
                            Helper.FileHasProductVersion(source, out sourceVersion);
                            var destinationExistedVersionInfo = Helper.FileHasProductVersion(destination, out destinationVersion);
                            if (!destinationExistedVersionInfo || sourceVersion > destinationVersion)
                            {
                                // Backup the old version and update to new version if there is product version info in either file,
                                // and source version is higher, or there is no product version info in existing file.
                                Helper.SetFileAttribute(destination, FileAttributes.Normal);
                                Helper.CopyFile(destination, Path.Combine(backupFolderPath, file));
                                copy = true;
                            } 
                        }
                        if (copy)
                        {
                            Helper.NotifyProgress("Copy file {0}", file);
                            Helper.SetFileAttribute(source, FileAttributes.Normal);
                            Agent.Common.Utility.UnBlockFile(source);
                            Helper.CopyFile(source, destination);
                            // backupFileList mirrors the version file so the catch block can undo
                            // exactly the files already copied; a file that did not exist before
                            // has no backup and is deleted on restore.
                            backupFileList.Add(file);
                            // Add to backup version file
                            writer.WriteLine(file);
                        }
                    }
                }
                // The new version and the success history line are written only after every file
                // is copied and the version file is closed.
                CommitVersion(UpdaterVersion);
                UpdateHistory(true, true);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex, "[Updater](ApplyUpdates) Failed to copy update files");

                UpdateHistory(false, true);
                MarkServiceNeedAttention();

                // Restores with the in-memory list because the version file may be incomplete when
                // the copy failed.
                RollbackUpdate(backupFolderPath, backupFileList.ToArray());

                throw;
            }
        }

        /// <summary>
        /// For each listed file, copies the backup back over the install folder, or deletes the
        /// installed file when no backup exists because the file was new. Afterwards it deletes the
        /// whole backup folder, version file included. Both a failed update and an explicit
        /// rollback use it.
        /// </summary>
        private void RollbackUpdate(string backupFolderPath, string[] backupFileList)
        {
            Helper.NotifyProgress("Rollback update from {0} started...", backupFolderPath);
            
            Thread.Sleep(500);

            foreach (var file in backupFileList)
            {
                var destination = Path.Combine(agentInfo.InstallPath, file);
                var source = Path.Combine(backupFolderPath, file);

                Helper.NotifyProgress("Rollback file {0}", file);

                if (Helper.FileExist(source))
                {
                    Helper.CopyFile(source, destination);
                }
                else
                {
                    Helper.DeleteFile(destination);
                }
            }

            Directory.Delete(backupFolderPath, true);

            Helper.Log("[Updater](RollbackUpdate) Rollback update from {0} succeeded.", backupFolderPath);
        }

        /// <summary>
        /// After an update the committed version is the updater version; after a rollback it is the
        /// original version read from the backup.
        /// </summary>
        private void CommitVersion(Version version)
        {
            Helper.NotifyProgress("Commit update version {0}", version.ToString());

            Helper.SetAgentInstallVersion(version);
        }

        /// <summary>
        /// Requires every manifest file to exist in the updater folder, and when the installed copy
        /// has a product version the new file must have one too, otherwise the two cannot be
        /// compared. It stops at the first problem and sets result; an empty list returns false
        /// with result left at Success.
        /// </summary>
        private bool DoUpdateFilesMatchManifest(string[] updateFileList, out UpdateResults result)
        {
            result = UpdateResults.Success;

            if (updateFileList.Length != 0)
            {
                foreach (var file in updateFileList)
                {
                    var destinationFile = Path.Combine(agentInfo.InstallPath, file);
                    var sourceFile = Path.Combine(Helper.UpdaterFolderPath, file);

                    Version sourceProductVersion = null;
                    Version destinationProductVersion = null;

                    if (!File.Exists(sourceFile))
                    {
                        result = UpdateResults.MissingUpdateFiles;
                        return false;
                    }
                    else
                    {
                        // The source version is read only when the installed file exists and has a
                        // product version, thanks to short-circuit evaluation.
                        if (File.Exists(destinationFile) &&
                            Helper.FileHasProductVersion(destinationFile, out destinationProductVersion) &&
                            !Helper.FileHasProductVersion(sourceFile, out sourceProductVersion))
                        {
                            result = UpdateResults.UnableToPatchFile;
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        private bool ReachMaxUpdateRetryLimit(Version updaterVersion)
        {
            var historyFile = Path.Combine(diagnosticsPath, "AgentUpdateHistory.txt");
            int retryCount = 0;
            if (Helper.FileExist(historyFile))
            {
                var historyList = Helper.GetListFromFile(historyFile);
                foreach (var historyLine in historyList.Where(s => s.StartsWith(string.Format("{0}|{1}|", failureMark, updateMark))))
                {
                    // Each line will be like: Failure|Update|1.6.0.0|<datetime>
                    var historyFields = historyLine.Split('|');
                    Version ver;
                    if (historyFields.Length > 3 && Version.TryParse(historyFields[2], out ver) && ver == updaterVersion)
                    {
                        retryCount++;
                    }
                }
            }
            return retryCount >= maxUpdateRetryCount;
        }

        private void UpdateHistory(bool succeed, bool isUpdate)
        {
            // Line format is outcome|action|updater version|local time in sortable "s" format,
            // matching what ReachMaxUpdateRetryLimit parses; rollback lines also carry the updater
            // version, not the restored one.
            var history = string.Format(
                                    "{0}|{1}|{2}|{3}",
                                    succeed ? successMark : failureMark,
                                    isUpdate ? updateMark : rollbackMark,
                                    UpdaterVersion.ToString(),
                                    DateTime.Now.ToString("s"));
            var historyFile = Path.Combine(diagnosticsPath, "AgentUpdateHistory.txt");
            // Write errors are only logged so that history problems never change the outcome of an
            // update or rollback.
            try
            {
                if (!File.Exists(historyFile))
                {
                    using (var stream = File.CreateText(historyFile))
                    {
                        stream.WriteLine(history);
                    }
                }
                else
                {
                    using (var stream = File.AppendText(historyFile))
                    {
                        stream.WriteLine(history);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogException(ex, "[Updater](UpdateHistory) Failed to write update history file");
            }
        }

        /// <summary>
        /// Writes the current UTC time in RFC1123 "R" format to AgentServiceFC.log through
        /// Helper.WriteAllText; only the failure path of ApplyUpdates calls it, and errors are only
        /// logged.
        /// </summary>
        private void MarkServiceNeedAttention()
        {
            try
            {
                Helper.WriteAllText(
                    Path.Combine(diagnosticsPath, "AgentServiceFC.log"),
                    DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                Helper.LogException(e, "Failed to mark service need attention");
            }
        }

        private int GetAgentServicePID(string serviceName)
        {
            // Used both to exclude the service from agent process scans and to find the process
            // that StopAgentService may have to kill.
            return Helper.GetProcessIdByServiceName(serviceName);
        }

        private Process GetAgentServiceProcess(string serviceName)
        {
            return Helper.GetProcessById(this.GetAgentServicePID(serviceName));
        }

        /// <summary>
        /// Kills the process if it is still running and then waits up to 10 seconds; if it still
        /// has not exited it throws, which the callers turn into FileInUsePreCopyCheckFailed or
        /// CanNotStopServices. A null process is ignored.
        /// </summary>
        private void KillProcess(Process theprocess)
        {
            if (theprocess != null)
            {
                if (!theprocess.HasExited)
                {
                    theprocess.Kill();
                }
                if (!theprocess.WaitForExit(ProcessWaitExitTotalMilliSeconds))
                {
                    throw new Exception(string.Format("[Updater](KillExistingRunningUIApps) Failed to kill process {0}", theprocess.ProcessName));
                }
            }
        }

       

        /// <summary>
        /// Mode rollback
        /// </summary>
        public bool IsRollback { get; private set; }

        /// <summary>
        /// Update type string
        /// </summary>
        public string Type
        {
            get 
            {
                // Yields "Rollback" or "Update", the same strings as the history action markers,
                // and is shown in the initialize and validate progress messages.
                return IsRollback ? rollbackMark : updateMark; 
            }
        }


        private bool MsiPackageFound
        {
            // True whenever InitializeUpdater found a file ending in the agent MSI name; it
            // selects the msiexec path in Update and blocks rollback in ValidateUpdater.
            get { return !string.IsNullOrEmpty(msiPackageFullPath); }
        }


        /// <summary>
        /// Agent Updater version
        /// It's the application version of user session process which initiates the updater. 
        /// </summary>
        private Version UpdaterVersion { get { return UpdaterShared.UpdaterVersion; } }

        /// <summary>
        /// Monitor task name
        /// </summary>
        private string MonitorTaskName { get { return BrandingHelper.GetBrandedName("Monitor"); } }

        /// <summary>
        /// Set by InitializeUpdater to the first installed of the three known service names; stop,
        /// start and process lookups all use it, so the service restarted is the same one stopped.
        /// </summary>
        private string ExistingAgentServiceName { get; set; }

        /// <summary>
        /// Agent service name
        /// </summary>
        private string AgentServiceName { get { return BrandingHelper.AgentServiceName; } }

        /// <summary>
        /// 10,000 ms; used both for the wait after a close message and for the wait after a kill.
        /// </summary>
        private int ProcessWaitExitTotalMilliSeconds { get { return (int)TimeSpan.FromSeconds(10).TotalMilliseconds; } }

        #endregion
    }

    /// <summary>
    /// Extention method
    /// </summary>
    public static class ExtentionMethods
    {
        /// <summary>
        /// Returns the DescriptionAttribute text of the enum member when it has one, otherwise
        /// ToString. A value with no single named member, such as a flag combination or an
        /// undefined number, gets null from GetName and falls back to ToString.
        /// </summary>
        public static string Description(this System.Enum value)
        {
            var enumType = value.GetType();
            var name = Enum.GetName(enumType, value);
            if (name != null)
            {
                var field = enumType.GetField(name);
                if (field != null)
                {
                    var attr = Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) 
                                    as System.ComponentModel.DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }
            return value.ToString();
        }
    }
}
