/*
 * Drives an in-place update or rollback of an installed agent. Run validates the install and lets
 * the user cancel if agent programs are running. It then stops the product service and agent
 * processes, applies file changes, lets subclasses adjust registry and services, and commits the
 * new version. Subclasses supply ServiceName and the file list and may override any step. Applied
 * file operations go into a manifest in a per-version backup folder, which drives both the
 * automatic restore after a failed file step and a later rollback run. A history file records each
 * outcome and limits repeated failures of one updater version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using ElteLix.PrintAgent.Updater.Properties;
using ElteLix.PrintAgent.Updater.Utilities;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// InitializeUpdater and ValidateUpdater reset most of the state below at the start of each
    /// Run, so one instance can be run again.
    /// </summary>
    public abstract class UpdaterBase
    {
        /// <summary>
        /// Passed to Helper.RobustStopService in StopService and handed back to
        /// Helper.RobustStartService in StartServices. StopServices clears it before each stop, so
        /// it reflects only the last service stopped.
        /// </summary>
        protected List<string> dependentServices = new List<string>();               ///< List of dependent services stopped when main service stops
        /// <summary>
        /// This class only clears and reads it. ApplyUpdateFiles walks it in order and rewrites
        /// each entry's FileAction and SourceFilePath as it goes.
        /// </summary>
        protected List<FileOperation> updateFileList = new List<FileOperation>();    ///< List of updated files
        /// <summary>
        /// Folder of the update history file, set in InitializeUpdater. ReachMaxUpdateRetryLimit,
        /// called from ValidateUpdater, and UpdateHistory both need it set first.
        /// </summary>
        protected string diagnosticsPath;
        /// <summary>
        /// May be null or empty. In that case ValidateUpdater finds a running service only through
        /// DeprecatedPrintAgentServiceNames.
        /// </summary>
        public abstract string ServiceName { get; }

        /// <summary>
        /// Count of recorded failed updates by the same updater version at which ValidateUpdater
        /// refuses to run. With 3, the fourth attempt after three failures is blocked.
        /// </summary>
        protected const int maxUpdateRetryCount = 3;

        /// <summary>
        /// The success/failure and update/rollback marks form the first two pipe-separated fields
        /// of each history line, as in Failure|Update|version|timestamp. ReachMaxUpdateRetryLimit
        /// matches these lines by that prefix.
        /// </summary>
        protected const string successMark = "Success";
        protected const string failureMark = "Failure";
        protected const string updateMark = "Update";
        protected const string rollbackMark = "Rollback";
        /// <summary>
        /// Manifest kept in the backup folder. Its first line is the version before the update, and
        /// each later line is a serialized FileOperation.
        /// </summary>
        protected const string backupVersionFile = "manifest.txt";
        protected const string updateHistoryFile = "PrintAgentUpdateHistory.txt";
        /// <summary>
        /// Appended to the relative destination path to name a backup copy, so bin\x.dll is saved
        /// as bin\x.dll.bak under the backup folder.
        /// </summary>
        protected const string backupMark = ".bak";

        /// <summary>
        /// Total time ApplyUpdateFiles keeps retrying a copy that fails with an IOException, at the
        /// interval below, before rethrowing. 180 / 5 gives roughly 36 retries.
        /// </summary>
        private const int FileCopyRetryTimeoutSeconds = 180;
        private const int FileCopyRetryIntervalSeconds = 5;

        /// <summary>
        /// Stores usage and app info without validating them, since ValidateUpdater does that
        /// later. appInfo is dereferenced for logging here, so it must not be null.
        /// </summary>
        public UpdaterBase(Usage usage, AppInfo appInfo)
        {
            Usage = usage;
            AppInfo = appInfo;

            Logger.Log("[UpdaterBase.ctor] {0} constructed", this.GetType().Name);
            Logger.Log("[UpdaterBase.ctor] appInfo.ApplicationVersion:{0}", appInfo.ApplicationVersion);
            Logger.Log("[UpdaterBase.ctor] appInfo.InstallPath:{0}", appInfo.InstallPath);
            Logger.Log("[UpdaterBase.ctor] appInfo.ApplicationDataPath:{0}", appInfo.ApplicationDataPath);
            Logger.Log("[UpdaterBase.ctor] appInfo.IsJalvitorPrintAgent:{0}", appInfo.IsJalvitorPrintAgent);
            Logger.Log("[UpdaterBase.ctor] appInfo.IsPrintServer:{0}", appInfo.IsPrintServer);
        }

        #region public properties
        public Usage Usage { get; private set; }            ///< Usage of updater
        public AppInfo AppInfo { get; private set; }        ///< Updater Application information

        /// <summary>
        /// Set when a file copy or delete is deferred to the next reboot. Run only reports it, in
        /// its finally block.
        /// </summary>
        public bool RebootRequired { get; private set; }    ///< Flag notifying a reboot is required to finish the update

        /// <summary>
        /// Read from Usage on every access, so the mode always follows Usage.RunRollback.
        /// </summary>
        public bool IsRollback {
            get { return Usage.RunRollback; }
        }                                                   ///< Flag indicating whether the updater is doing an update or rollback

        /// <summary>
        /// Used in progress messages and shares its words with the history marks.
        /// </summary>
        public string Type {
            get { return IsRollback ? UpdaterBase.rollbackMark : UpdaterBase.updateMark; }
        }                                  ///< Description of updater type (update or rollback)

        public Version UpdaterVersion {
            get { return Helper.UpdaterVersion; }
        }                               ///< Version of updater

        /// Amount of time to wait for a process to exit before determining it unresponsive.
        /// Processes have 2.4 seconds to start up and report running, so we want to wait as long as
        /// possible to give a process a chance to start up or shutdown.
        /// The Service Control Manager will wait 20-30 seconds to determine a Service is unresponsive.
        public int ProcessWaitExitTotalMilliSeconds { get { return (int)TimeSpan.FromSeconds(10).TotalMilliseconds; } }

        /// <summary>
        /// Empty by default, and overrides list older service names. ValidateUpdater, StopServices
        /// and StartServices each act on every name that is installed.
        /// </summary>
        public virtual string[] DeprecatedPrintAgentServiceNames {
            get { return new string[]{}; }
        }   ///< List of service names that are deprecated

        /// <summary>
        /// Set during ValidateUpdater to the installed primary service, then replaced by any
        /// installed deprecated service. GetRunningAgentProcesses and StartServices use it, and an
        /// update refuses to run while it is null.
        /// </summary>
        public string RunningServiceName { get; private set; }

        /// <summary>
        /// Path suffixes, matched case-insensitively against the end of each executable path, that
        /// CheckFilesInUse ignores. StopApplications does not apply them.
        /// </summary>
        public virtual string[] RunningExemptions {
            get { return new string[]{}; }
        }   ///< Exemptions from running processes to check for during pre-copy check files in use
        #endregion

        #region public methods
        public void Run() { Run(this.IsRollback); }
        #endregion

        #region protected virtual methods

        /// <summary>
        /// The steps before the try block (initialize, validate, reading the rollback target) throw
        /// without writing history or starting services. Once inside the try, the finally block
        /// records the outcome and attempts a service start even when a step throws, and the
        /// exception still reaches the caller.
        /// </summary>
        protected virtual void Run(bool rollbackMode) {
            Helper.NotifyProgress("Initializing {0}...", Type);
            InitializeUpdater(rollbackMode);

            Helper.NotifyProgress("Validating {0}...", Type);
            ValidateUpdater(rollbackMode);

            // A rollback targets the version saved on the manifest's first line, and an update
            // targets this updater's version. Example: installed 4.1 with updater 4.2 targets 4.2,
            // while a rollback by updater 4.2 targets the version the manifest recorded, such as
            // 4.1.
            Version targetVersion = rollbackMode ? GetRollbackOriginalVersion() : UpdaterVersion;
            Helper.NotifyProgress("{0} {1} with version {2} to {3} ...",
                rollbackMode ? "Rolling back" : "Updating",
                AppInfo.ApplicationName,
                AppInfo.ApplicationVersion,
                targetVersion);

            // Stays false unless every step through CommitVersion completes, and decides whether
            // the history entry says succeeded or failed.
            bool succeeded = false;
            try {
                Helper.NotifyProgress("Checking files in use...");
                // The files-in-use prompt comes first, so a cancel happens before any service or
                // application has been stopped.
                CheckFilesInUse(rollbackMode);

                Helper.NotifyProgress("Stopping services...");
                StopServices(rollbackMode);

                Helper.NotifyProgress("Stopping applications...");
                StopApplications(rollbackMode);

                Helper.NotifyProgress("Update files...");
                // Files change only after the service and agent processes are down. The version is
                // committed only after the file, registry and service steps all succeed, so a
                // failure leaves the old version number in place.
                UpdateFiles(rollbackMode);

                Helper.NotifyProgress("Updating Registry...");
                UpdateRegistry(rollbackMode);

                Helper.NotifyProgress("Updating Services...");
                UpdateServices(rollbackMode);

                Helper.NotifyProgress("Commit update version {0}.", targetVersion);
                CommitVersion(targetVersion);

                succeeded = true;
            }
            finally {
                // !rollbackMode marks the entry as Update or Rollback. fromVersion is the version
                // known at construction, so for a rollback it is the newer version being undone.
                UpdateHistory(succeeded, !rollbackMode, AppInfo.ApplicationVersion, targetVersion);

                Helper.NotifyProgress("Starting services...");
                // Runs on success and failure alike, so a failed update still tries to bring a
                // service back up.
                StartServices(rollbackMode);

                if (RebootRequired)
                    Helper.NotifyProgress("A reboot is required to complete the update.");
            }
        }

        /// <summary>
        /// Clears per-run lists and the reboot flag. diagnosticsPath must be set here because
        /// ValidateUpdater reads the history file from it.
        /// </summary>
        protected virtual void InitializeUpdater(bool rollbackMode) {
            diagnosticsPath = Helper.GetDiagnosticPath(AppInfo);
            dependentServices.Clear();
            updateFileList.Clear();
            RebootRequired = false;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing one throws an UpdateException with
        /// its result code. No service, process or file step has run yet at that point.
        /// </summary>
        protected virtual void ValidateUpdater(bool rollbackMode) {
            if (!Helper.IsAdminUser)
                throw new UpdateException(UpdateResults.LoggedOnUserNotAdministrator);

            if (!Helper.CheckWindowsPrerequisite())
                throw new UpdateException(UpdateResults.WindowsPrerequisiteNotMet);

            if (AppInfo.ApplicationVersion == null) {
                Logger.Log("[UpdaterBase.ValidateUpdater] AgentInfo application version is null.");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            // The brand comparison ignores case, and two null brands compare equal and pass.
            if (String.Compare(AppInfo.InstalledVersionBrand, AppInfo.UpdaterBrand, true) != 0) {
                Logger.Log("[UpdaterBase.ValidateUpdater] Brand does not match.");
                throw new UpdateException(UpdateResults.VersionBrandMismatch);
            }

            if (String.IsNullOrEmpty(AppInfo.InstallPath)) {
                Logger.Log("[UpdaterBase.ValidateUpdater] AgentInfo install path is null or empty.");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            if (!Helper.DirectoryExist(AppInfo.InstallPath)) {
                Logger.Log("[UpdaterBase.ValidateUpdater] Agent application install directory({0}) doesn't exist.", AppInfo.InstallPath);
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            if (String.IsNullOrEmpty(AppInfo.ApplicationDataPath)) {
                Logger.Log("[UpdaterBase.ValidateUpdater] AgentInfo application data path is null or empty.");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            // RunningServiceName is reset only when a primary name exists. Any installed
            // deprecated service found below replaces it, so the last installed name in
            // DeprecatedPrintAgentServiceNames wins.
            if (!String.IsNullOrEmpty(ServiceName)) {
                RunningServiceName = null;
                if (Helper.IsServiceInstalled(ServiceName))
                    RunningServiceName = ServiceName;
                else
                    Logger.Log("[UpdaterBase.ValidateUpdater] Service({0}) is not installed.", ServiceName);
            }

            if (DeprecatedPrintAgentServiceNames != null) {
                foreach (var deprecatedServiceName in DeprecatedPrintAgentServiceNames) {
                    if (Helper.IsServiceInstalled(deprecatedServiceName)) {
                        Logger.Log("[UpdaterBase.ValidateUpdater] Service({0}) is installed.", deprecatedServiceName);
                        RunningServiceName = deprecatedServiceName;
                    }
                }
            }

            // A rollback may continue with no installed service, but an update may not.
            if (RunningServiceName == null && !rollbackMode) {
                Logger.Log("[UpdaterBase.ValidateUpdater] Could not find an installed product Service.");
                throw new UpdateException(UpdateResults.InvalidAgentInstall);
            }

            if (Helper.IsTerminalServiceMultiUserAndNotInstallmode()) {
                Logger.Log("[UpdaterBase.ValidateUpdater] Terminal Service detected.");
                throw new UpdateException(UpdateResults.TerminalServiceInExecuteMode);
            }

            // Counts earlier failed updates by this updater version from the history file in
            // diagnosticsPath.
            if (ReachMaxUpdateRetryLimit(UpdaterVersion)) {
                Logger.Log("[UpdaterBase.ValidateUpdater] Max retry limit reached.");
                throw new UpdateException(UpdateResults.ReachMaxUpdateRetryLimit);
            }

            // A rollback requires the installed version to equal this updater's version, meaning
            // the update it applied, while an update requires a strictly newer updater. Example:
            // installed 5.0 with updater 5.0 passes a rollback but fails an update with
            // VersionMismatch, and updater 5.1 passes an update but fails a rollback.
            if (rollbackMode) {
                if (UpdaterVersion != AppInfo.ApplicationVersion) {
                    Logger.Log("[UpdaterBase.ValidateUpdater] Rollback version mismatched. Updater={0}, Current={1}.", UpdaterVersion, AppInfo.ApplicationVersion);
                    throw new UpdateException(UpdateResults.RollbackVersionMismatch);
                }
            }
            else if (UpdaterVersion <= AppInfo.ApplicationVersion) {
                Logger.Log("[UpdaterBase.ValidateUpdater] Updater ({0}) must be newer than the current version {1}.", UpdaterVersion, AppInfo.ApplicationVersion);
                throw new UpdateException(UpdateResults.VersionMismatch);
            }
        }

        /// <summary>
        /// Only asks the user and stops nothing. If showing the prompt throws, the error is ignored
        /// and counts as consent. Any reply other than Cancel, compared without case, continues.
        /// </summary>
        protected virtual void CheckFilesInUse(bool rollbackMode) {
            if (GetRunningAgentProcesses(RunningExemptions).Any()) {
                Helper.NotifyProgress("Running applications detected.");

                bool proceedWithUpdate = true;
                try {
                    proceedWithUpdate = String.Compare(Helper.NotifyUser(Strings.HasOtherUserMessage, 49), "Cancel", StringComparison.OrdinalIgnoreCase) != 0;
                }
                catch { }

                if (!proceedWithUpdate) {
                    Logger.Log("[Updater.CheckFilesInUse] Update was cancelled by user during pre-check file in use.");
                    throw new UpdateException(UpdateResults.UpdateCancelledByUser);
                }
            }
        }

        /// <summary>
        /// Stops the primary service, then every installed deprecated service. dependentServices is
        /// cleared before each stop, so afterwards it holds only what the last stop reported.
        /// </summary>
        protected virtual void StopServices(bool rollbackMode) {
            if (!String.IsNullOrEmpty(ServiceName) && Helper.IsServiceInstalled(ServiceName)) {
                dependentServices.Clear();
                StopService(ServiceName, dependentServices);
            }

            foreach (var deprecatedServiceName in DeprecatedPrintAgentServiceNames) {
                if (Helper.IsServiceInstalled(deprecatedServiceName)) {
                    dependentServices.Clear();
                    StopService(deprecatedServiceName, dependentServices);
                }
            }
        }

        /// <summary>
        /// Signals agent programs to shut down and waits about 30 seconds, then closes or kills any
        /// still running.
        /// </summary>
        protected virtual void StopApplications(bool rollbackMode) {
            Process[] runningProcesses;
            if (!WaitForApplicationsToExit(out runningProcesses))
                KillRunningApplications(runningProcesses);
        }

        /// <summary>
        /// A rollback restores from the saved manifest, and an update applies updateFileList.
        /// </summary>
        protected virtual void UpdateFiles(bool rollbackMode) {
            if (rollbackMode)
                RollbackUpdateFiles();
            else
                ApplyUpdateFiles();
        }

        /// <summary>
        /// Check for incompatibilities with other applications installed on the machine,
        /// and specific updates to registry and services based on local state.
        ///
        /// Overriden by update implementations to check for incompatibilities and also add files that require service stops.
        /// </summary>
        protected virtual void UpdateRegistry(bool rollbackMode) { }

        /// <summary>
        /// Update services on the machine as required.  For example, creating new services or changing
        /// configurations.
        ///
        /// Overriden by update implementations to support creating and updating new services.
        /// </summary>
        protected virtual void UpdateServices(bool rollbackMode) { }

        /// <summary>
        /// The candidates are ServiceName, RunningServiceName, then the deprecated names, reversed
        /// for a rollback so deprecated names come first. Only the first installed one is started
        /// before returning. Example: in update mode with the primary installed, only the primary
        /// starts, even if RunningServiceName is a deprecated service.
        /// </summary>
        protected virtual void StartServices(bool rollbackMode) {
            var serviceNames = new[] { ServiceName, RunningServiceName }.Concat(DeprecatedPrintAgentServiceNames);

            foreach (var serviceName in rollbackMode ? serviceNames.Reverse() : serviceNames) {
                if (!String.IsNullOrEmpty(serviceName) && Helper.IsServiceInstalled(serviceName)) {
                    StartService(serviceName, dependentServices);
                    return;
                }
            }
        }

        /// <summary>
        /// Reached only after the file, registry and service steps have all completed without
        /// throwing.
        /// </summary>
        protected virtual void CommitVersion(Version version) {
            // Change version number in registry to new version
            Helper.SetAgentInstallVersion(version);
        }
        #endregion

        #region protected methods / utilities
        protected void StartService(string serviceName, List<string> dependentServicesToStart) {
            Helper.NotifyProgress("Starting {0} service...", serviceName);
            Helper.RobustStartService(serviceName, dependentServicesToStart);
        }

        /// <summary>
        /// Stops the service through Helper, then makes sure its process is gone. It waits up to 60
        /// seconds when the stop succeeded and kills the process at once when the stop failed. Any
        /// error in the wait-or-kill phase becomes CanNotStopServices, while a failed stop request
        /// alone does not throw if the kill works.
        /// </summary>
        protected void StopService(string serviceName, List<string> dependentServicesStopped) {
            Helper.NotifyProgress("Stopping {0} service...", serviceName);
            bool tryTerminating = false;

            // Looked up before the stop request so the same process can be waited on or killed
            // afterwards. A null result is treated as already exited.
            Process serviceProcess = Helper.GetProcessById(Helper.GetProcessIdByServiceName(serviceName));
            try {
                Helper.RobustStopService(serviceName, dependentServicesStopped);
                Helper.NotifyProgress("{0} service successfully stopped", serviceName);
            }
            catch (Exception e) {
                Logger.LogError(e, "[Updater.StopService] Failed to stop the {0} service", serviceName);
                tryTerminating = true;
            }

            try {
                if (serviceProcess != null) {
                    if (!tryTerminating) {
                        Logger.Log("[Updater.StopService] Wait for the {0} service process to exit", serviceName);
                        tryTerminating = !serviceProcess.WaitForExit((int)TimeSpan.FromSeconds(60).TotalMilliseconds);
                        Logger.Log("[Updater.StopService] {0} service process has exited {1}", serviceName, tryTerminating ? "unsuccessfully" : "successfully");
                    }

                    if (tryTerminating) {
                        Logger.Log("[Updater.StopService] Force close the {0} service's process (processId:{1})", serviceName, serviceProcess.Id.ToString());
                        KillProcess(serviceProcess);
                        Logger.Log("[Updater.StopService] Force close {0} service's process succeeded.", serviceName);
                    }
                }
                else {
                    Logger.Log("[Updater.StopService] {0} service process has exited successfully", serviceName);
                }
            }
            catch (Exception e) {
                Logger.LogError(e, "[Updater.StopService] Failed to force close service {0}", serviceName);
                throw new UpdateException(UpdateResults.CanNotStopServices);
            }
        }

        /// <summary>
        /// The folder name comes from Strings.BackupFolderPath formatted with the updater version,
        /// under the install path, and is created on demand. GetRollbackManifestFile and
        /// RollbackUpdateFiles build the same path without creating it.
        /// </summary>
        protected string GetBackupFolder() {
            string backupFolder = Path.Combine(AppInfo.InstallPath, string.Format(Strings.BackupFolderPath, UpdaterVersion.ToString()));
            if (!Directory.Exists(backupFolder))
                Directory.CreateDirectory(backupFolder);

            return backupFolder;
        }

        /// <summary>
        /// Finds the first .lnk of that name anywhere under the common Start Menu. It also finds
        /// the first file in the install folder, or its targetDirectory subfolder (top level only),
        /// whose name ends with targetHint. The link is then pointed at that file, and if either is
        /// missing it logs and returns without error.
        /// </summary>
        protected void UpdateStartMenuShortcut(string lnkFilename, string targetHint, string targetDirectory = null) {
            string shortcutPath = Directory.GetFiles(Utility.GetCommonStartMenuFolder(), lnkFilename, SearchOption.AllDirectories).FirstOrDefault();

            var targetDir = AppInfo.InstallPath;
            if (!String.IsNullOrWhiteSpace(targetDirectory))
                targetDir += "\\" + targetDirectory;

            // The pattern is * followed by targetHint, so a hint of App.exe also matches
            // NewApp.exe, and whichever match comes first is used.
            string targetExe = Directory.GetFiles(targetDir, "*" + targetHint, SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (String.IsNullOrEmpty(shortcutPath) || String.IsNullOrEmpty(targetExe)) {
                Logger.Log("[UpdaterBase.UpdateShortcut] Skip updating '{0}' because shortcut({1}) or exe({2}) not found", lnkFilename, shortcutPath, targetExe);
                return;
            }
            ShellLink.UpdateLinkTarget(shortcutPath, oldPath => targetExe);

            Logger.Log("[UpdaterBase.UpdateShortcut] Successfully update shortcut '{0}'", lnkFilename);
        }

        /// <summary>
        /// Deletes only the first matching shortcut found under the common Start Menu, and a
        /// missing one is logged and skipped.
        /// </summary>
        protected void DeleteStartMenuShortcut(string lnkFilename) {
            string shortcutPath = Directory.GetFiles(Utility.GetCommonStartMenuFolder(), lnkFilename, SearchOption.AllDirectories).FirstOrDefault();
            if (String.IsNullOrEmpty(shortcutPath)) {
                Logger.Log("[UpdaterBase.DeleteStartMenuShortcut] Skip deleting '{0}' because shortcut({1}) not found", lnkFilename, shortcutPath);
                return;
            }
            Helper.DeleteFile(shortcutPath, true);

            Logger.Log("[UpdaterBase.UpdateShortcut] Successfully deleted shortcut '{0}'", lnkFilename);
        }

        /// <summary>
        /// Scans every .lnk under the common Start Menu and deletes each whose target equals
        /// shortcutTargetFile, compared without case. Errors from reading or deleting a link
        /// propagate to the caller.
        /// </summary>
        protected void DeleteTargetedShortcut(string shortcutTargetFile)
        {
            var lnkFiles = Directory.GetFiles(Utility.GetCommonStartMenuFolder(), "*.lnk", SearchOption.AllDirectories);

            foreach (var lnkFile in lnkFiles)
            {
                var linkTarget = ShellLink.GetLinkTarget(lnkFile);
                if (String.Compare(shortcutTargetFile, linkTarget, true) == 0)
                {
                    Logger.Log("[UpdaterBase.DeleteTargetedShortcut] Removing shortcut file '" + lnkFile + "'");
                    File.Delete(lnkFile);
                }
            }
        }

        /// <summary>
        /// Points into the same folder as GetBackupFolder, but does not create it.
        /// </summary>
        private string GetRollbackManifestFile() {
            string backupFolderPath = Path.Combine(AppInfo.InstallPath, string.Format(Strings.BackupFolderPath, UpdaterVersion.ToString()));
            return Path.Combine(backupFolderPath, UpdaterBase.backupVersionFile);
        }

        /// <summary>
        /// Reads the manifest's first line. A missing file, an empty file or an unparsable version
        /// all become RollbackMissingBackup.
        /// </summary>
        private Version GetRollbackOriginalVersion() {
            try {
                return new Version(Helper.GetListFromFile(GetRollbackManifestFile()).First());
            }
            catch (Exception e) {
                Logger.LogError("[Updater.GetRollbackOriginalVersion] Failed to get rollback original version: {0}", e.Message);
                throw new UpdateException(UpdateResults.RollbackMissingBackup);
            }
        }

        /// <summary>
        /// Skips the version line and turns each remaining line back into a FileOperation, reading
        /// the ToString lines that ApplyUpdateFiles writes.
        /// </summary>
        public List<FileOperation> GetRollbackFileList() {
            try {
                return Helper.GetListFromFile(GetRollbackManifestFile()).Skip(1).Select(line => new FileOperation(line)).ToList();
            }
            catch (Exception e) {
                Logger.LogError("[Updater.GetRollbackFileList] Failed to get rollback file list: {0}", e.Message);
                throw new UpdateException(UpdateResults.RollbackMissingBackup);
            }
        }

        /// <summary>
        /// Walks updateFileList and settles each entry's real action from what is on disk. It backs
        /// up files it will overwrite or delete, performs the change, and appends the entry to the
        /// manifest. The manifest's first line is the pre-update version, which a later rollback
        /// reports as its target.
        /// </summary>
        private void ApplyUpdateFiles() {
            string backupFolderPath = GetBackupFolder();
            List<FileOperation> backupFileList = new List<FileOperation>();

            System.Threading.Thread.Sleep(500);
            try {
                // The writer stays open across the whole loop, so each entry is appended right
                // after its file has been handled.
                using (var versionWriter = Helper.CreateRollbackVersionFile(backupFolderPath)) {
                    versionWriter.WriteLine(AppInfo.ApplicationVersion.ToString());

                    foreach (FileOperation fileOp in updateFileList) {
                        string destFile = Path.Combine(AppInfo.InstallPath, fileOp.DestFilePath);
                        string srcFile = fileOp.SourceFilePath;

                        //Confirm File Needs Update
                        if (fileOp.FileAction == FileOperation.Action.Add || fileOp.FileAction == FileOperation.Action.Update) {
                            Logger.Log("[Updater.ApplyUpdateFiles] Checking whether '{0}' needs updating", destFile);
                            if (!Helper.FileExist(destFile)) {
                                fileOp.FileAction = FileOperation.Action.Add;
                            }
                            else {
                                Version srcVersion = null, destVersion = null;

                                //Update only if srcFile version is newer than destFile
                                Helper.FileHasProductVersion(srcFile, out srcVersion);
                                var hasDestVesion = Helper.FileHasProductVersion(destFile, out destVersion);

                                Logger.Log("[Updater.ApplyUpdateFiles] Existing version = {0}, New version = {1}", destVersion, srcVersion);
                                if (hasDestVesion &&
                                    srcVersion < destVersion) {
                                    fileOp.FileAction = FileOperation.Action.None;
                                }
                            }
                        }

                        // Deleting a file that is already gone is recorded as None, so a rollback
                        // has nothing to restore for it.
                        if (fileOp.FileAction == FileOperation.Action.Delete && !File.Exists(destFile)) {
                            fileOp.FileAction = FileOperation.Action.None;
                        }

                        switch (fileOp.FileAction) {
                            case FileOperation.Action.Add:
                            case FileOperation.Action.Update: {
                                    // Only Update backs up the existing file. The .bak copy under
                                    // the same relative path is what RollbackUpdateFiles restores.
                                    if (fileOp.FileAction == FileOperation.Action.Update) {
                                        Helper.SetFileAttribute(destFile, FileAttributes.Normal);

                                        // Back up any existing file
                                        Helper.CopyFile(destFile, Path.Combine(backupFolderPath, fileOp.DestFilePath + backupMark));
                                    }

                                    Helper.NotifyProgress("Copy file {0}", fileOp.Filename);

                                    // This will rarely happen but let's just make sure the file isn't read-only.
                                    Helper.SetFileAttribute(srcFile, FileAttributes.Normal);

                                    // Unblock the source file first so that we won't be prompted or blocked in copying or replacing the file
                                    Utility.UnBlockFile(srcFile);

                                    // Try to ensure the file is unlocked
                                    HandleLockedFiles(destFile);

                                    // A locked-file candidate is scheduled for copy on reboot at
                                    // its first IOException. Any other file is retried every 5
                                    // seconds until 180 seconds have passed, after which the
                                    // IOException goes to the outer catch. Exceptions other than
                                    // IOException leave the loop at once.
                                    var sw = new Stopwatch();
                                    sw.Start();
                                    int copyRetryCount = 0;
                                    while (true) {
                                        try {
                                            // Copy the new file to install location
                                            Helper.CopyFile(srcFile, destFile);
                                            break;
                                        }
                                        catch (System.IO.IOException ioe) {
                                            if (IsPotentialLockedFile(fileOp.Filename)) {
                                                Logger.Log("[Updater.ApplyUpdateFiles] Mark file for copy on reboot '{0}'", fileOp.Filename);
                                                Helper.CopyFileOnReboot(srcFile, destFile);
                                                RebootRequired = true;
                                                break;
                                            }
                                            else if (sw.Elapsed > TimeSpan.FromSeconds(FileCopyRetryTimeoutSeconds)) {
                                                throw;
                                            }
                                            else {
                                                Logger.LogError("[Updater.ApplyUpdateFiles] Failed copying file '{0}', retry={1}, error={2} (will retry in {3} seconds)", fileOp.Filename, copyRetryCount, ioe.Message, FileCopyRetryIntervalSeconds);
                                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(FileCopyRetryIntervalSeconds));
                                                copyRetryCount++;
                                            }
                                        }
                                    }

                                    break;
                                }
                            // Backs up before deleting. A locked-file candidate is moved aside by
                            // HandleLockedFiles instead of being deleted directly.
                            case FileOperation.Action.Delete:
                                {
                                    Helper.SetFileAttribute(destFile, FileAttributes.Normal);

                                    // Back up existing file before deleting
                                    Helper.CopyFile(destFile, Path.Combine(backupFolderPath, fileOp.DestFilePath + backupMark));

                                    if (UpdaterBase.IsPotentialLockedFile(destFile)) {
                                        HandleLockedFiles(destFile);
                                    }
                                    else {
                                        Helper.DeleteFile(destFile);
                                    }

                                    break;
                                }
                        }

                        // The source is rewritten to the relative destination before storing, so
                        // the manifest holds install-relative paths and the final action, None
                        // included.
                        fileOp.SourceFilePath = fileOp.DestFilePath;
                        backupFileList.Add(fileOp);
                        versionWriter.WriteLine(fileOp.ToString());
                    }
                }
            }
            catch (Exception e) {
                Logger.LogError(e, "[Updater.ApplyUpdateFiles] Failed to copy update files");
                RollbackUpdateFiles(backupFolderPath, backupFileList);
                try { System.IO.Directory.Delete(backupFolderPath, true); }
                catch { }
                throw;
            }
        }

        // Support for unmanaged DLLs gets tricky. Loaded DLLs can't be removed but can be renamed.
        //  1. Notify user of potential in-use issue
        //  2. Rename each DLL to make way for new one.
        //  3. New DLLs cannot use same name as old one. (Remove reference to old one or use .ver-xxx in manifest....)
        private void HandleLockedFiles(string existingFilePath) {
            // Acts only on names containing appprofiler. or EventLogMessages. and gives the file a
            // unique name through Helper.RenameFileUnique. It then deletes each matching file in
            // the install folder, scheduling any it cannot delete for deletion on reboot, which
            // sets RebootRequired. IOExceptions from this work are only logged.
            if (!UpdaterBase.IsPotentialLockedFile(existingFilePath))
                return;

            try {
                Logger.Log("[Updater.HandleLockedFiles] Renaming file '{0}' uniquely.", existingFilePath);
                Helper.RenameFileUnique(existingFilePath);
                // The pattern is the file name followed by .*, so EventLogMessages.dll matches
                // EventLogMessages.dll.old. Only the top level of InstallPath is searched.
                foreach (var file in Directory.GetFiles(AppInfo.InstallPath, Path.GetFileName(existingFilePath) + ".*")) {
                    if (!Helper.DeleteFile(file, ignoreIOError: true)) {
                        Helper.DeleteFileOnReboot(file);
                        RebootRequired = true;
                    }
                }
            }
            catch (IOException e) {
                Logger.LogError("[Updater.HandleLockedFiles] Failed to rename file '{0}'. {1}", existingFilePath, e.Message);
            }
        }

        /// <summary>
        /// A case-insensitive substring test, so it works on a bare file name or a full path alike.
        /// </summary>
        private static bool IsPotentialLockedFile(string file) {
            return (file.IndexOf(@"appprofiler.", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (file.IndexOf(@"EventLogMessages.", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// For a rollback run, rebuilds the backup path and reads the manifest, throwing
        /// RollbackMissingBackup if the manifest cannot be read.
        /// </summary>
        protected virtual void RollbackUpdateFiles() {
            string backupFolderPath = Path.Combine(AppInfo.InstallPath, string.Format(Strings.BackupFolderPath, UpdaterVersion.ToString()));
            List<FileOperation> backupFileList = GetRollbackFileList();

            RollbackUpdateFiles(backupFolderPath, backupFileList);
        }

        /// <summary>
        /// Undoes entries in manifest order. Add deletes the installed file, while Update and
        /// Delete restore the .bak copy when present and otherwise delete the destination; None
        /// does nothing. Locked-file candidates are moved aside first, and an IOException while
        /// restoring one defers the copy to reboot and sets RebootRequired. Other IOExceptions
        /// propagate.
        /// </summary>
        protected virtual void RollbackUpdateFiles(string backupFolderPath, List<FileOperation> backupFileList) {
            Helper.NotifyProgress("Rollback update from {0} started...", backupFolderPath);

            System.Threading.Thread.Sleep(500);
            foreach (FileOperation fileOp in backupFileList) {
                string destFile = Path.Combine(AppInfo.InstallPath, fileOp.DestFilePath);
                string srcFile = Path.Combine(backupFolderPath, fileOp.DestFilePath + backupMark);

                Helper.NotifyProgress("Rollback file {0}", fileOp);

                HandleLockedFiles(destFile);
                switch (fileOp.FileAction) {
                    case FileOperation.Action.Add: {
                            Helper.DeleteFile(destFile, true);
                            break;
                        }
                    case FileOperation.Action.Update:
                    case FileOperation.Action.Delete: {
                            if (Helper.FileExist(srcFile)) {
                                try {
                                    // Restore removed files
                                    Helper.CopyFile(srcFile, destFile);
                                }
                                catch (System.IO.IOException) {
                                    if (UpdaterBase.IsPotentialLockedFile(fileOp.Filename)) {
                                        Logger.Log("[Updater.ApplyUpdateFiles] Mark file for copy on reboot '{0}'", fileOp);
                                        Helper.CopyFileOnReboot(srcFile, destFile);
                                        RebootRequired = true;
                                    }
                                    else {
                                        throw;
                                    }
                                }
                            }
                            else {
                                Helper.DeleteFile(destFile);
                            }

                            break;
                        }
                }
            }

            Logger.Log("[Updater.ApplyUpdateFiles] Rollback update from {0} succeeded.", backupFolderPath);
        }

        /// <summary>
        /// Kills the process if it is still running, then waits 10 seconds. If it has not exited,
        /// it falls back to Helper.TerminateProcessById and throws when that also fails. A null
        /// process is ignored.
        /// </summary>
        private void KillProcess(Process theprocess) {
            if (theprocess != null) {
                if (!theprocess.HasExited) {
                    theprocess.Kill();
                }
                if (!theprocess.WaitForExit(ProcessWaitExitTotalMilliSeconds)) {
                    Logger.Log("[Updater.KillProcess] Failed to kill the process {0}, trying a little harder", theprocess.ProcessName);
                    // process threads are blocked
                    // Try TerminateProcess
                    if (!Helper.TerminateProcessById(theprocess.Id)) {
                        throw new Exception(String.Format("[Updater.KillProcess) Failed to kill process {0}", theprocess.ProcessName));
                    }
                }
            }
        }

        /// <summary>
        /// Signals the named global shutdown event, then polls agent processes every 2 seconds for
        /// at most 15 rounds, about 30 seconds. It returns true once none remain. Otherwise
        /// existingProcesses holds the survivors of the last poll for KillRunningApplications.
        /// </summary>
        private bool WaitForApplicationsToExit(out Process[] existingProcesses) {
            Helper.NotifyProgress("Waiting for all running processes to close...");

            // Signal a shutdown to all the other applications
            Utility.SignalShutDown(@"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-ShutdownEvent");
            existingProcesses = GetRunningAgentProcesses().ToArray(); // Check if any agent processes are still running.
            // The test reads retries before decrementing, giving 15 sleeps. The odd remaining
            // counts 13, 11, 9, 7, 5, 3 and 1 produce seven progress messages.
            int retries = 15;
            while ((existingProcesses.Length > 0) && (retries-- > 0)) {
                System.Threading.Thread.Sleep(2000);
                if (retries % 2 == 1)
                    Helper.NotifyProgress("  ... Waiting " + existingProcesses.First().ProcessName);
                existingProcesses = GetRunningAgentProcesses().ToArray(); // Check if any agent processes are still running.
            }

            // If any process still exist, return false.
            return existingProcesses.Length == 0;
        }

        /// <summary>
        /// Asks each still-running process to close through its main window and waits 10 seconds
        /// when the request was delivered. Processes without a window, or that do not exit in time,
        /// go to KillProcess. Already exited ones also pass through KillProcess, which then only
        /// waits. Any exception ends the loop as FileInUsePreCopyCheckFailed.
        /// </summary>
        private void KillRunningApplications(Process[] processList) {
            Helper.NotifyProgress("Force closing all running processes...");
            try {
                foreach (Process theProcess in processList) {
                    Logger.Log("[Updater.KillRunningApplications] Closing running process {0} ...", theProcess.ProcessName);
                    bool shouldKill = true;
                    if (!theProcess.HasExited) {
                        // Notify main window to close -- this will allow a Print Agent app (like System Tray app) to exit gracefully.
                        bool retVal = theProcess.CloseMainWindow();
                        Logger.Log("[Updater.KillRunningApplications] Send close message to the application window, result: {0}", retVal);

                        if (retVal == true) {
                            Logger.Log("[Updater.KillRunningApplications] Sent close message now waiting for application exit");
                            // Give it a chance to clean up... Print Agent apps know how to stop on WM_CLOSE WM_SHUTDOWN, WM_POWERBROADCAST and CTRL_SHUTDOWN_EVENT.
                            // Non-Print Agent app may not handle shutdown gracefully.
                            shouldKill = !theProcess.WaitForExit(ProcessWaitExitTotalMilliSeconds);
                        }
                    }

                    if (shouldKill) {
                        // It seems taking longer than expected. Okay, just kill it!
                        Logger.Log("[Updater.KillRunningApplications] Kill running process {0}", theProcess.ProcessName);
                        KillProcess(theProcess);
                    }

                    Logger.Log("[Updater.KillRunningApplications] Process {0} closed", theProcess.ProcessName);
                }

                Logger.Log("[Updater.KillRunningApplications] Force close of all running Agent processes succeeded.");
            }
            catch (Exception e) {
                Logger.LogError(e, "[Updater.KillRunningApplications] Failed to force close running Agent processes.");
                throw new UpdateException(UpdateResults.FileInUsePreCopyCheckFailed);
            }
        }

        /// <summary>
        /// Joins Process.GetProcesses with the WMI Win32_Process table by process ID to get each
        /// executable path. It keeps processes run from under the install path, leaving out
        /// exemption matches, the service process and this updater.
        /// </summary>
        private IEnumerable<Process> GetRunningAgentProcesses(IEnumerable<String> exemptions = null)
        {
            List<Process> list = new List<Process>();
            // Uses RunningServiceName when set, otherwise ServiceName.
            int serviceProcessId = Helper.GetProcessIdByServiceName(
                RunningServiceName != null ? RunningServiceName : ServiceName
            );

            int updaterProcessId = Process.GetCurrentProcess().Id;

            ObjectQuery objectQuery = new ObjectQuery("Select ProcessId, ExecutablePath From Win32_Process");
            using (ManagementObjectSearcher findExePaths = new ManagementObjectSearcher(objectQuery))
            {
                using (ManagementObjectCollection pathCollection = findExePaths.Get())
                {
                    // WMI returns ProcessId boxed as UInt32, so it is unboxed to UInt32 before
                    // narrowing to Int32 to match Process.Id. Processes present in only one of the
                    // two snapshots drop out of the join.
                    foreach (var item in Process.GetProcesses().Join(pathCollection.Cast<ManagementObject>(), p => p.Id, mo => (Int32)(UInt32)mo["ProcessId"], (p, mo) => new { Process = p, Path = (String)mo["ExecutablePath"]}))
                    {
                        // WMI gives no executable path for processes it cannot inspect, and such
                        // processes are skipped.
                        if (String.IsNullOrEmpty(item.Path))
                            continue;

                        // Filter out exemptions
                        if ((exemptions != null) && exemptions.Any(exemption => item.Path.EndsWith(exemption, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // Compare process file names to exclude service process and any other running processes
                        if (!((Path.GetDirectoryName(item.Path).IndexOf(AppInfo.InstallPath, StringComparison.OrdinalIgnoreCase) >= 0) &&
                            (item.Process.Id != serviceProcessId) && (item.Process.Id != updaterProcessId)))
                            continue;

                        // Reached only when the executable's directory contains InstallPath as a
                        // case-insensitive substring, which includes subfolders, and the process
                        // is neither the service nor this updater.
                        list.Add(item.Process);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Writes an event log entry with Constants.PrintAgentServiceName as source, then appends
        /// one line to the history file, creating it if absent. The line stores the updater version
        /// rather than toVersion, plus the local time in sortable s format. History file errors are
        /// only logged.
        /// </summary>
        private void UpdateHistory(bool succeed, bool isUpdate, Version fromVersion, Version toVersion) {
            EventLog.WriteEntry(Constants.PrintAgentServiceName, String.Format("{0} from version {1} to {2} has {3}",
                (isUpdate ? UpdaterBase.updateMark : UpdaterBase.rollbackMark),
                fromVersion,
                toVersion,
                (succeed ? "succeeded" : "failed")),
                (succeed ? EventLogEntryType.Information : EventLogEntryType.Error));

            var entry = string.Format("{0}|{1}|{2}|{3}", (succeed ? UpdaterBase.successMark : UpdaterBase.failureMark), 
                                                        (isUpdate ? UpdaterBase.updateMark : UpdaterBase.rollbackMark), 
                                                        UpdaterVersion.ToString(), 
                                                        DateTime.Now.ToString("s"));
            string fname = Path.Combine(diagnosticsPath, updateHistoryFile);
            try {
                if (!File.Exists(fname)) {
                    using (StreamWriter sw = File.CreateText(fname)) {
                        sw.WriteLine(entry);
                    }
                }
                else {
                    using (StreamWriter sw = File.AppendText(fname)) {
                        sw.WriteLine(entry);
                    }
                }
            }
            catch (Exception e) {
                Logger.LogError(e, "[Updater.UpdateHistory] Failed to write update history file");
            }
        }

        private bool ReachMaxUpdateRetryLimit(Version updaterVersion) {
            string historyFilePath = Path.Combine(diagnosticsPath, updateHistoryFile);
            int updateRetryCount = 0;
            if (Helper.FileExist(historyFilePath)) {
                IEnumerable<string> historyList = Helper.GetListFromFile(historyFilePath).Where(s => s.StartsWith(String.Format("{0}|{1}|", UpdaterBase.failureMark, UpdaterBase.updateMark)));
                foreach (string item in historyList) {
                    var parts = item.Split('|');
                    Version v;
                    if ((parts.Length > 3) &&
                        Utility.TryParseVersion(parts[2], out v) &&
                        (v == updaterVersion)) {
                        updateRetryCount++;
                    }
                }
            }
            return updateRetryCount >= UpdaterBase.maxUpdateRetryCount;
        }
        #endregion
    }

}
