/*
 * Checks agent information responses for newer agent service packages and MFP site service
 * installers, downloads them into the updates folder, and then either launches the extracted
 * updater or runs the MSI installer silently. Execute is the entry point: it picks the highest
 * applicable agent package and, only when none is found and a site key is registered, looks for an
 * MFP installer instead. Both paths share one monitor taken with TryEnter, so a call that finds it
 * held returns without doing anything rather than waiting. Agent packages are kept as
 * AgentUpdate-<version>.zip files whose names are parsed back into versions when choosing what to
 * run. MFP installers are deleted after each installation attempt, and their outcomes are appended
 * to a history file that caps failed retries per version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Ionic.Zip;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Integration;
using Microsoft.Win32;

namespace ElteLix.ManagedPrintServices.Client.Agent
{
    internal sealed class UpdatesProcessing : ITaskActionExecutionHandler
    {
        /// <summary>
        /// Taken with Monitor.TryEnter by both the agent package path and the MFP installer path,
        /// so at most one of them runs at a time on this instance and a concurrent call skips its
        /// work instead of blocking.
        /// </summary>
        private readonly object lockObj = new object();
        /// <summary>
        /// Last agent package found by an automatic check. A later manual update reuses it, so a
        /// manual request made before any successful check does nothing. LatestAgentVersion reports
        /// its version, or 0.0 when it is null.
        /// </summary>
        private AgentDownload latestAgentDownload;

        // Track MFP installer update attempts
        private readonly UpdateHistory mfpUpdateHistory =
            new UpdateHistory(
                Path.Combine(AgentConfiguration.Instance.Product.DiagnosticsPath, "MfpSiteServiceInstallHistory.txt"));

        /// <summary>
        /// Requires a non-null service; its Registration supplies the site key that gates MFP
        /// checks and the data pushed to the MFP service after an install.
        /// </summary>
        public UpdatesProcessing(IAgentService agentService)
        {
            this.AgentService = agentService ?? throw new ArgumentNullException("agentService");
        }

        /// <summary>
        /// Gets the agent service.
        /// </summary>
        public IAgentService AgentService { get; }

        /// <summary>
        /// Execute a new task
        /// </summary>
        /// <param name="configuration"></param>
        public void Execute(object configuration, CancellationTokenSource cancellationTokenSource)
        {
            // Validate configuration object
            if (configuration is UpdateProcessingConfiguration updateProcessingConfiguration && updateProcessingConfiguration.IsValid())
            {
                // A response means an automatic check: agent packages take priority, and the MFP
                // installer is only considered when no newer applicable agent package exists. A
                // configuration with no response is valid here only as a manual update.
                if (updateProcessingConfiguration.AgentInformationResponse != null)
                {
                    // With UpdateType set to ManualCheck, an automatic check downloads nothing,
                    // neither an agent package nor an MFP installer.
                    if (!this.IsAutomaticDownload)
                    {
                        Logger.Log("[UpdatesProcessing] (Execute) AutomaticDownload is disabled.");

                        return;
                    }

                    var response = updateProcessingConfiguration.AgentInformationResponse;

                    // Check latest Agent Service update
                    AgentDownload agentServiceUpdateDefinition = UpdatesProcessing.GetLatestUpdate(response.Downloads);
                    if (agentServiceUpdateDefinition != null)
                    {
                        // Cached before the defer check so that a deferred result can still be
                        // installed later through a manual update.
                        this.latestAgentDownload = agentServiceUpdateDefinition;

                        if (updateProcessingConfiguration.DeferAgentDownload)
                        {
                            return;
                        }

                        this.ProcessAgentDownload(agentServiceUpdateDefinition, updateProcessingConfiguration, cancellationTokenSource);

                        return;
                    }
                    else if (!string.IsNullOrEmpty(this.AgentService.Registration.CustomerKeys?.SiteKey))
                    {
                        // Check updates for MfpSiteService
                        AgentDownload mfpSiteServiceDefinition = UpdatesProcessing.GetMfpSiteServiceInstaller(response.Downloads);
                        // Runs only when a site key is registered; a null definition from the
                        // lookup makes ProcessMfpInstallerDownload return at once.
                        this.ProcessMfpInstallerDownload(mfpSiteServiceDefinition, cancellationTokenSource);

                        return;
                    }
                }
                else if (updateProcessingConfiguration.IsManualUpdate && this.latestAgentDownload != null)
                {
                    // Manual path: reuses the package cached by an earlier automatic check. If
                    // none was cached, the condition above fails and the call returns with nothing
                    // done and nothing logged.
                    Logger.Log("[UpdatesProcessing] (Execute) Manually triggered update starting...");

                    this.ProcessAgentDownload(
                        this.latestAgentDownload,
                        updateProcessingConfiguration,
                        cancellationTokenSource);
                }
            }
            else
            {
                Logger.Log("[UpdatesProcessing] Configuration object is invalid. It is a '{0}' when it should be a UpdateProcessingConfiguration", configuration?.ToString());

                // Reached both for a wrong type and for an UpdateProcessingConfiguration that has
                // no response and is not a manual update; ExecuteNoThrow turns this into a log
                // entry.
                throw new InvalidOperationException("Configuration object is invalid");
            }
        }

        /// <summary>
        /// Any UpdateType other than ManualCheck permits downloading, while IsAutomaticUpdate below
        /// permits installing only for Automatic, so any other type downloads packages and stops
        /// before starting the updater.
        /// </summary>
        private bool IsAutomaticDownload => AgentConfiguration.Instance.AgentService.UpdateType != ServiceUpdateType.ManualCheck;

        private bool IsAutomaticUpdate => AgentConfiguration.Instance.AgentService.UpdateType == ServiceUpdateType.Automatic;

        public bool IsManualUpdateTriggered { get; private set; } = false;

        public Version LatestAgentVersion => this.latestAgentDownload == null ? new Version() : this.latestAgentDownload.Version;

        /// <summary>
        /// Prefix shared by the saved file name and the parser in GetDownloadedPackages; changing
        /// it makes existing downloads invisible to that scan.
        /// </summary>
        public static string UpdaterPackagePrefix => "AgentUpdate-";

        public static string UpdaterExecutable => "AgentUpdater.exe";

        /// <summary>
        /// Execute unhandled
        /// </summary>
        /// <param name="configuration"></param>
        public void ExecuteNoThrow(object configuration, CancellationTokenSource cancellationTokenSource = null)
        {
            // Swallows every exception from Execute, including the invalid-configuration error and
            // OperationCanceledException from cancellation checks, and logs it instead.
            try
            {
                this.Execute(configuration, cancellationTokenSource);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[UpdatesProcessing] (ExecuteNoThrow)");
            }
        }

        /// <summary>
        /// Process update to agent
        /// </summary>
        /// <param name="downloadDefinition">information about agent download</param>
        private void ProcessAgentDownload(AgentDownload downloadDefinition, UpdateProcessingConfiguration configuration,
                                                                            CancellationTokenSource cancellationTokenSource = null)
        {
            // prevent only same updater download at the same time, allow download updater and download mfp site service installer at the same time
            if (Monitor.TryEnter(this.lockObj))
            {
                // IsManualUpdateTriggered reflects the current request only while the lock is
                // held. The finally block resets it and releases the lock on every exit, including
                // a thrown cancellation.
                try
                {
                    this.IsManualUpdateTriggered = configuration.IsManualUpdate;

                    // Check they want automatic update
                    if (this.IsAutomaticDownload || configuration.IsManualUpdate)
                    {
                        // Check it not already been downloaded
                        bool alreadyDownloaded = GetDownloadedPackages().ContainsKey(downloadDefinition.Version);

                        // If found, but was an invalid zip, force a re-download.
                        //
                        if (!alreadyDownloaded || !ValidateDownloadFile(GetSaveFileNameAgentUpdater(downloadDefinition)))
                        {
                            // Downloads when the version is not in the updates folder, or when the
                            // cached zip fails validation, which also deletes the bad file. The
                            // result is true only if the new file passes the same ZIP check.
                            alreadyDownloaded = this.DownloadUpdater(downloadDefinition, cancellationTokenSource);
                        }
                        // If cancellation was requested, this throws OperationCanceledException
                        // after the download finishes, so the updater is not started.
                        this.CheckCancellation(cancellationTokenSource);

                        // Check should do update
                        if (alreadyDownloaded && (this.IsAutomaticUpdate || configuration.IsManualUpdate))
                        {
                            // StartUpdater chooses its own package: the highest downloaded version
                            // above the running one. This may be newer than downloadDefinition if
                            // such a zip is already cached.
                            this.StartUpdater(configuration, cancellationTokenSource: cancellationTokenSource);
                        }
                        else if (alreadyDownloaded && !this.IsAutomaticUpdate)
                        {
                            // Reached for download-only modes on an automatic check; a later
                            // manual update installs the cached file without downloading it again.
                            Logger.Log("[UpdatesProcessing] (ProcessAgentDownload) Updater downloaded but AutomaticUpdate is turned off.");
                        }
                    }
                }
                finally
                {
                    IsManualUpdateTriggered = false;

                    Monitor.Exit(this.lockObj);
                }
            }
        }

        private void ProcessMfpInstallerDownload(AgentDownload downloadDefinition, CancellationTokenSource cancellationTokenSource = null)
        {
            // The MFP lookup returns null when no applicable newer installer exists.
            if (downloadDefinition == null)
            {
                return;
            }

            try
            {
                // Any failed prerequisite check arrives as an exception, and the attempt is
                // skipped without writing history, so it does not count toward the retry limit.
                this.CheckMfpPrerequisites();
            }
            catch (Exception ex)
            {
                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Skip, installation prerequisites not met. {0}", ex.Message);

                return;
            }

            // Three recorded failures for the same version stop further attempts. A newer version
            // starts with a fresh count because the history is matched by exact version string.
            if (this.mfpUpdateHistory.ReachMaxRetryLimit(downloadDefinition.Version))
            {
                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Skip, since max failure count reached for this version:'{0}'.", downloadDefinition.Version);
                return;
            }

            string file = GetSaveFileNameMfpInstaller(downloadDefinition);
            // result becomes the remark in the history record, and finished marks success or a
            // reboot-required result. fileDownloaded decides whether history is written and the
            // installer deleted in the finally block.
            string result = "";
            bool fileDownloaded = false;
            bool finished = false;
            // A held lock skips the attempt silently, with no history written.
            if (Monitor.TryEnter(this.lockObj))
            {
                try
                {
                    // dowload if not exists
                    if (!File.Exists(file))
                    {
                        Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Downloading file from {0}...", downloadDefinition.DownloadLink);
                        // DownloadFile does not throw on network failure; it deletes partial
                        // output, so the File.Exists check below is the failure signal.
                        this.DownloadFile(new Uri(downloadDefinition.DownloadLink, UriKind.Absolute), file, cancellationTokenSource);
                    }

                    // if download failed
                    if (!(fileDownloaded = File.Exists(file)))
                    {
                        Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Failed to downloaded file.");
                        // Returning here leaves fileDownloaded false, so the finally block writes
                        // no history and the failure does not count toward the retry limit.
                        return;
                    }

                    // If cancelled, the thrown exception passes through the catch below, which
                    // records its text as the remark. Because the file exists, the finally block
                    // then logs a Failure for this version and deletes the MSI.
                    this.CheckCancellation(cancellationTokenSource);

                    // if dowloaded install and wait
                    // https://docs.microsoft.com/en-us/windows/win32/msi/command-line-options
                    // https://docs.microsoft.com/en-us/windows/win32/msi/installer-error-messages
                    string logPath = Path.GetTempFileName();
                    // /i installs the quoted package, /qn runs with no UI, /norestart suppresses
                    // reboots, and /l* writes the installer log to a fresh temp file. Both paths
                    // are quoted so that spaces in them survive.
                    string msiArgs = " " + "/i" + " \"" + file + "\" " + "/qn" + " " + "/norestart" + " " + "/l*" + " \"" + logPath + "\"";
                    Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Running Mfp Site Service msi installer with args: {0}...", msiArgs);
                    // msiexec is started from the system directory instead of being resolved
                    // through the search path. A null Process is turned into an exception, which
                    // the catch records as the failure remark.
                    using (Process installerProcess = Process.Start(Path.Combine(System.Environment.SystemDirectory, "msiexec.exe"), msiArgs) ?? throw new InvalidOperationException("Unable to start msiexec process."))
                    {
                        // wait up to 30 minutes
                        if (installerProcess.WaitForExit((int)TimeSpan.FromMinutes(30).TotalMilliseconds))
                        {
                            // Exit code 0 is a full success: the current registration and
                            // communication settings are pushed to the MFP service, and the out
                            // result is discarded.
                            if (installerProcess.ExitCode == 0)
                            {
                                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Mfp Site Service installer {0} has finished successfully.", downloadDefinition.Version);
                                var integration = new MfpClientIntegration();
                                integration.PushToMfpServiceIfInstalled(this.AgentService.Registration, AgentConfiguration.Instance.Communication, out _);
                                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Mfp Site Service has been installed/updated to version {0}.", downloadDefinition.Version);
                                finished = true;
                            }
                            else if (installerProcess.ExitCode == 3010)
                            {
                                // Exit code 3010 is counted as finished and recorded as Success
                                // with the remark 'reboot required', so it neither counts toward
                                // the retry limit nor blocks the health report.
                                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Mfp Site Service installer {0} finished, but reboot is required!", downloadDefinition.Version);
                                finished = true;
                                result = "reboot required";
                            }
                            else
                            {
                                // Any other exit code is recorded as a Failure, and the MSI log
                                // path is written to the agent log so the failure can be
                                // inspected.
                                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Mfp Site Service installer {0} failed with exit code {1}.", downloadDefinition.Version, installerProcess.ExitCode);
                                Logger.Log("[UpdatesProcessing.ProcessMfpInstallerDownload] Msi log file '{0}'.", logPath);
                                result = string.Format("msi failed with exit code {0}.", installerProcess.ExitCode);
                            }
                        }
                        else
                        {
                            Logger.LogError("[UpdatesProcessing.ProcessMfpInstallerDownload] Mfp Site Service installer {0} did not finish in 30 minutes.", downloadDefinition.Version);
                            try
                            {
                                // Kill failures are ignored; the sleep delays the finally block,
                                // which deletes the MSI file, by ten seconds after the kill.
                                installerProcess.Kill();
                                Thread.Sleep(10000);
                            }
                            catch
                            {
                                // no op
                            }
                            result = "msi timed out";
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = ex.ToString();
                    // Rethrown after the text is recorded, so the caller sees the error while the
                    // finally block still logs the attempt.
                    throw;
                }
                finally
                {
                    // The lock is released before history is written and the file deleted, so
                    // those steps run outside it.
                    Monitor.Exit(this.lockObj);

                    if (fileDownloaded)
                    {
                        // log the installation result of this specific version
                        mfpUpdateHistory.AppendLastActionResult(downloadDefinition.Version, finished, "Install", result);

                        // Deleting the MSI after every attempt, whether or not it succeeded, means
                        // each retry downloads it again.
                        Utility.TryDeleteFile(file);
                    }

                    // Only a finished install (exit code 0 or 3010) triggers the HealthReport
                    // handler, which runs synchronously with no cancellation source.
                    if (finished)
                    {
                        // send healthreport to the portal to update the MFP Service version
                        TaskActionExecutionFactory.Handler("HealthReport").Execute(new UpdateProcessingConfiguration(null, true), null);
                    }
                }
            }
        }

        private void CheckMfpPrerequisites()
        {
            try
            {
                // Make DotNet 4.7.2 check
                using (var registrySubKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                {
                    // A missing key or a Release value below 461808 fails the check; the code ties
                    // this threshold to 4.7.2. A Release value that is not an int makes the cast
                    // throw, and the catch below also turns that into a failure.
                    if (registrySubKey == null || (int)registrySubKey.GetValue("Release", 0) < 461808)
                    {
                        throw new InvalidOperationException("DotNet 4.7.2 or higher required.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[UpdatesProcessing.CheckMfpPrerequisites] Exception: {0}", ex.Message);
                // Every failure, including the one thrown just above, is logged and replaced by
                // one generic exception, which ProcessMfpInstallerDownload catches to skip the
                // attempt.
                throw new InvalidOperationException("Prerequisites check failed.");
            }
        }

        /// <summary>
        /// Download agent update
        /// </summary>
        /// <param name="downloadDefinition"></param>
        private bool DownloadUpdater(AgentDownload downloadDefinition, CancellationTokenSource cancellationTokenSource = null)
        {
            if (downloadDefinition == null)
            {
                throw new ArgumentNullException(nameof(downloadDefinition));
            }

            this.CheckCancellation(cancellationTokenSource);

            var downloadUri = new Uri(downloadDefinition.DownloadLink);

            // Ensure the updates are cached before proceeding..
            //
            Utility.EnsureFolderCreated(AgentConfiguration.Instance.Product.UpdatesPath);

            string fileName = GetSaveFileNameAgentUpdater(downloadDefinition);

            Logger.Log("[UpdatesProcessing] (DownloadUpdater) Downloading updater... from '{0}' to '{1}'", downloadUri, fileName);

            this.DownloadFile(downloadUri, fileName, cancellationTokenSource);

            // Returns false when the download failed or was cancelled, since the completion
            // handler deletes the file. It also returns false when the file is not a ZIP, which
            // ValidateDownloadFile deletes.
            return ValidateDownloadFile(fileName);
        }

        /// <summary>
        /// Runs a WebClient asynchronous download and blocks the calling thread until its
        /// completion event fires, polling the cancellation token every 100 ms. The download itself
        /// never reports failure by return value or exception. On error or cancellation the handler
        /// deletes saveFilename, so callers detect failure by the file's absence.
        /// </summary>
        private void DownloadFile(Uri downloadUri, string saveFilename, CancellationTokenSource cancellationTokenSource = null)
        {
            int completed;
            using (var client = new WebClient())
            {
                completed = 0;

                // Runs on completion whether the download succeeded, failed or was cancelled. Its
                // finally block sets the flag in every case, which is the only way the wait loop
                // below ends.
                AsyncCompletedEventHandler downloadCompletedHandler = (_, args) =>
                {
                    try
                    {
                        if (args.Error != null || args.Cancelled)
                        {
                            // Log the error..
                            //
                            if (args.Error != null)
                            {
                                Logger.LogError(args.Error, "[UpdatesProcessing] (DownloadFile) DownloadFileCompleted with error.");
                            }

                            // Cleanup..
                            // There may have already completed a partial download and wrote with partial information..
                            // We don't want invalid updates to try run later..
                            //
                            Utility.DeleteFile(saveFilename);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "[UpdatesProcessing] (DownloadFile) DownloadFileCompleted action has exception.");
                    }
                    finally
                    {
                        Interlocked.Exchange(ref completed, 1);
                    }
                };
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(downloadCompletedHandler);

                client.DownloadFileAsync(downloadUri, saveFilename);

                // Process waiting for either event to complete, or for a cancellation to be triggered
                var cancelToken = cancellationTokenSource?.Token ?? CancellationToken.None;
                // CompareExchange with equal comparand and value is an atomic read of the flag set
                // on the handler's thread.
                while (Interlocked.CompareExchange(ref completed, 1, 1) == 0)
                {
                    // Once cancellation is signalled, the wait returns at once on each pass, so
                    // CancelAsync is issued repeatedly until the completion handler runs and sets
                    // the flag. The loop does not exit on cancellation alone.
                    if (cancelToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100)))
                    {
                        // cancelled/stop service
                        Logger.Log("[UpdatesProcessing] (DownloadFile) File download canceled.");

                        client.CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for an existing file that the ZIP library recognises as an archive. A
        /// file that exists but is not a ZIP is deleted, so the next check triggers a fresh
        /// download; a missing file returns false with no log.
        /// </summary>
        private bool ValidateDownloadFile(string filename)
        {
            var succeeded = File.Exists(filename);

            if (succeeded)
            {
                // Validate it is a valid ZIP file..
                //
                succeeded = ZipFile.IsZipFile(filename);
                if (succeeded)
                {
                    Logger.Log("[UpdatesProcessing] (DownloadUpdater) Updater successfully downloaded to '{0}'", filename);
                }
                else
                {
                    Logger.LogError("[UpdatesProcessing] (DownloadUpdater) Downloaded file '{0}' is not a valid zip file and will be deleted.", filename);
                    Utility.DeleteFile(filename);
                }
            }

            return succeeded;
        }

        private string GetSaveFileNameAgentUpdater(AgentDownload downloadDefinition)
        {
            return Path.Combine(AgentConfiguration.Instance.Product.UpdatesPath, $"{UpdaterPackagePrefix}{downloadDefinition.Version}.zip");
        }

        private string GetSaveFileNameMfpInstaller(AgentDownload downloadDefinition)
        {
            // MSI installers use their own MfpSiteService-<version>.msi name, so the *.zip scan in
            // GetDownloadedPackages never picks them up.
            return Path.Combine(AgentConfiguration.Instance.Product.UpdatesPath, $"MfpSiteService-{downloadDefinition.Version}.msi");
        }

        private bool IsUpdaterRunning
        {
            get
            {
                // Reports a running updater when the enforcer for the name AgentUpdater finds that
                // this is not the only instance.
                using (var instanceEnforcer = new ApplicationInstanceEnforcer("AgentUpdater", "", false))
                {
                    return !instanceEnforcer.IsOnlyInstance;
                }
            }
        }

        /// <summary>
        /// Start updater
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="updaterPackagePath">use this updaterpath of specified else an appripriate updater package will be searched in the download folder</param>
        private void StartUpdater(UpdateProcessingConfiguration configuration, string updaterPackagePath = null, CancellationTokenSource cancellationTokenSource = null)
        {
            // A running updater makes this call return before the working folder is cleared or any
            // package is extracted.
            if (this.IsUpdaterRunning)
            {
                Logger.LogError("[UpdatesProcessing] (StartUpdater) Another instance of AgentUpdater is running, skip starting updater");
                return;
            }

            // Without an explicit path, this picks the highest downloaded version strictly above
            // the running product version. For example, with zips for 5.2 and 5.4 cached and 5.3
            // running, the 5.4 package is used. If no package is newer, the path stays null and
            // the method does nothing.
            if (updaterPackagePath == null)
            {
                updaterPackagePath =
                    UpdatesProcessing.GetDownloadedPackages()
                                    .Where(pair => pair.Key > AgentConfiguration.Instance.Product.Version)
                                    .OrderByDescending(pair => pair.Key)
                                    .Select(pair => pair.Value)
                                    .FirstOrDefault();
            }

            if (updaterPackagePath != null)
            {
                // A package that has vanished since the scan ends the call quietly.
                if (!File.Exists(updaterPackagePath))
                {
                    return;
                }

                this.CheckCancellation(cancellationTokenSource);

                string unzipPath = AgentConfiguration.Instance.Product.UpdatesWorkingPath;

                // Emptying the working folder first means the extracted folder holds only this
                // package's files, with nothing left from an earlier extraction.
                ClearFolder(unzipPath);

                this.CheckCancellation(cancellationTokenSource);

                // Extract..
                //
                using (var zip = ZipFile.Read(updaterPackagePath))
                {
                    zip.ExtractAll(unzipPath);
                    Logger.LogVerbose("[UpdatesProcessing] (StartUpdater) Updater package extracted to '{0}'", unzipPath);
                }

                this.CheckCancellation(cancellationTokenSource);

                // Run..
                //
                string updaterFullPath = Path.Combine(AgentConfiguration.Instance.Product.UpdatesWorkingPath, UpdatesProcessing.UpdaterExecutable);

                if (File.Exists(updaterFullPath))
                {
                    // The executable is launched only if UpdaterShared.IsAssemblyTrusted accepts
                    // it; otherwise an InvalidOperationException propagates to Execute's caller.
                    if (UpdaterShared.IsAssemblyTrusted(updaterFullPath))
                    {
                        // Session id -1 is passed when no manual initiator is known. For example,
                        // a manual update from session 2 gives the switch /InitiatorSessionId:2.
                        string switches = string.Format(CultureInfo.InvariantCulture, "{0}:-1", "/InitiatorSessionId");
                        if (configuration.ManualUpdateInitiatorSessionId.HasValue)
                        {
                            switches = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", "/InitiatorSessionId", configuration.ManualUpdateInitiatorSessionId);
                        }

                        // Process.Start will use the UAC manifest marked in AgentUpdater.exe to determine how
                        // AgentUpdate.exe is executed.  This should mean, it will run WITH administration privileges
                        // since the AgentService runs as such.
                        //
                        Process.Start(updaterFullPath, switches);
                        Logger.Log("[UpdatesProcessing] (StartUpdater) Starting updater \"{0}\" {1}", updaterFullPath, switches);
                    }
                    else
                    {
                        Logger.LogError("[UpdatesProcessing] (StartUpdater) Cannot run updater: '{0}' as file can not be trusted.", updaterFullPath);
                        throw new InvalidOperationException("Invalid updater file");
                    }
                }
                else
                {
                    // A missing executable is logged but not thrown, unlike an untrusted one.
                    Logger.LogError("[UpdatesProcessing] (StartUpdater) Cannot find updater: '{0}'", updaterFullPath);
                }
            }
        }

        /// <summary>
        /// Get list of all updater packages downloaded
        /// </summary>
        /// <returns></returns>
        public static IDictionary<Version, string> GetDownloadedPackages()
        {
            var packages = new Dictionary<Version, string>();
            try
            {
                string[] downloadedFiles = Directory.Exists(AgentConfiguration.Instance.Product.UpdatesPath)
                                                    ? Directory.GetFiles(AgentConfiguration.Instance.Product.UpdatesPath, "*.zip")
                                                    : Array.Empty<string>();

                foreach (string fullDownloadedFilename in downloadedFiles)
                {
                    string downloadedFilename = Path.GetFileNameWithoutExtension(fullDownloadedFilename);

                    if (downloadedFilename.StartsWith(UpdatesProcessing.UpdaterPackagePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        downloadedFilename = downloadedFilename.Substring(UpdatesProcessing.UpdaterPackagePrefix.Length);

                        if (Version.TryParse(downloadedFilename, out Version version))
                        {
                            packages[version] = fullDownloadedFilename;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[UpdatesProcessing] (GetDownloadedPackages)");
            }

            return packages;
        }

        /// <summary>
        /// A null source means the call cannot be cancelled, so this does nothing.
        /// </summary>
        private void CheckCancellation(CancellationTokenSource cts)
        {
            cts?.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Clear cache folder
        /// </summary>
        /// <param name="folder"></param>
        private static void ClearFolder(string folder)
        {
            // A missing folder is left alone. The folder itself is kept; only its contents are
            // removed.
            if (!Directory.Exists(folder))
            {
                return;
            }

            var dir = new DirectoryInfo(folder);

            foreach (FileInfo fi in dir.GetFiles())
            {
                // Clearing the read-only flag first lets Delete remove files marked read-only,
                // which it would otherwise refuse to delete.
                fi.IsReadOnly = false;
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                // Recursing before Delete empties the subfolder, since the non-recursive
                // DirectoryInfo.Delete fails on a folder that still has contents.
                ClearFolder(di.FullName);
                di.Delete();
            }
        }

        /// <summary>
        /// Get the latest update
        /// </summary>
        /// <param name="downloads"></param>
        /// <returns></returns>
        private static AgentDownload GetLatestUpdate(IEnumerable<AgentDownload> downloads)
        {
            Version currentVersion = AgentConfiguration.Instance.Product.Version;

            return downloads
                    .Where(d => d.Version > currentVersion && d.Type == AgentDownloadType.Service && Applicable(d.AppliesToVersion, currentVersion))
                    .OrderByDescending(d => d.Version)
                    .FirstOrDefault();
        }

        private static AgentDownload GetMfpSiteServiceInstaller(IEnumerable<AgentDownload> downloads)
        {
            Version currentAgentVersion = AgentConfiguration.Instance.Product.Version;

            // find current MFP version
            var integration = new MfpClientIntegrationBase();
            // When the MFP client is absent or its version does not parse, currentMfpVersion is
            // null and any applicable installer qualifies, so the highest one is chosen.
            if (!integration.IsMfpClientInstalled || !Version.TryParse(integration.Version, out Version currentMfpVersion))
            {
                currentMfpVersion = null;
            }

            // AppliesToVersion is matched against the agent version, not the MFP version; the MFP
            // version only sets the lower bound.
            return downloads
                .Where(d => d.Type == AgentDownloadType.MfpSiteServiceMsi)
                .Where(d => (currentMfpVersion == null || d.Version > currentMfpVersion) && Applicable(d.AppliesToVersion, currentAgentVersion))
                .OrderByDescending(d => d.Version)
                .FirstOrDefault();
        }

        private static bool Applicable(string appliesTo, Version version)
        {
            try
            {
                var minVersion = appliesTo.Split('.');
                var currVersion = new int[] { version.Major, version.Minor, version.Build, version.Revision };

                for (int i = 0; i < Math.Min(minVersion.Length, currVersion.Length); i++)
                {
                    if (minVersion[i] != "*")
                    {
                        if (int.Parse(minVersion[i]) != currVersion[i])
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Carries either an automatic check result or a manual request. The two constructors set
        /// different properties, and IsValid rejects an instance that has neither a response nor
        /// the manual flag.
        /// </summary>
        public class UpdateProcessingConfiguration
        {
            public bool DeferAgentDownload { get; }

            public bool IsManualUpdate { get; set; }

            public int? ManualUpdateInitiatorSessionId { get; }

            /// <summary>
            /// For an automatic check; deferAgentDownload set to true caches the newest agent
            /// package without downloading it. A null response makes the instance invalid unless
            /// IsManualUpdate is set afterwards.
            /// </summary>
            public UpdateProcessingConfiguration(AgentInformationResponse response, bool deferAgentDownload)
            {
                this.AgentInformationResponse = response;
                this.DeferAgentDownload = deferAgentDownload;
            }

            /// <summary>
            /// For a user-triggered update; the session id is forwarded to the updater as
            /// /InitiatorSessionId.
            /// </summary>
            public UpdateProcessingConfiguration(int manualUpdateInitiatorSessionId)
            {
                this.IsManualUpdate = true;
                this.ManualUpdateInitiatorSessionId = manualUpdateInitiatorSessionId;
            }

            /// <summary>
            /// Check if current configuration is valid
            /// </summary>
            /// <returns></returns>
            public bool IsValid()
            {
                return this.AgentInformationResponse != null || this.IsManualUpdate;
            }

            public AgentInformationResponse AgentInformationResponse { get; set; }
        }
    }

    /// <summary>
    /// Keeps an append-only text log of install attempts, with one pipe-separated record per line,
    /// and counts the failures recorded for a version.
    /// </summary>
    class UpdateHistory
    {
        // Max failure retry for a specific version
        const int MaxUpdateRetryCount = 3;

        public UpdateHistory(string historyFile)
        {
            if (!Path.IsPathRooted(historyFile))
            {
                throw new ArgumentException("Full path is needed");
            }

            this.HistoryFile = historyFile;
        }

        public string HistoryFile { get; }

        public void AppendLastActionResult(Version version, bool succeeded, string actionTag = null, string remark = null)
        {
            string result = succeeded ? "Success" : "Failure";
            string op = actionTag ?? "Update";

            // Each record starts with CRLF, so it begins on a new line even if the file does not
            // end with one; this leaves the first line of a new file blank. The layout is
            // result|action|version|local sortable timestamp|remark. Newlines in the remark become
            // '-', so multi-line exception text stays in one record.
            string record = $"\r\n{result}|{op}|{version}|{DateTime.Now:s}|{remark?.Replace('\n', '-')}";
            // Directory creation and write failures are swallowed, so a lost record does not count
            // toward the retry limit.
            try
            {
                string dir = Path.GetDirectoryName(this.HistoryFile) ?? String.Empty;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.AppendAllText(this.HistoryFile, record, System.Text.Encoding.UTF8);
            }
            catch
            {
                // no-op
            }
        }

        public bool ReachMaxRetryLimit(Version version)
        {
            string[] lines;
            try
            {
                // A missing or unreadable file returns false, so an attempt proceeds whenever the
                // history cannot be read.
                lines = File.ReadAllLines(this.HistoryFile, System.Text.Encoding.UTF8);

                // Self purge if history length > 128
                //
                const int PurgeMaxLength = 128, PurgeToLength = 120;
                // When the file exceeds 128 lines it is rewritten with the newest 120, but the
                // counting below still uses every line read this time. A failed rewrite is
                // ignored.
                if (lines.Length > PurgeMaxLength)
                {
                    try
                    {
                        File.WriteAllLines(this.HistoryFile, lines.Skip(lines.Length - PurgeToLength).ToArray());
                    }
                    catch
                    {
                        // no-op
                    }
                }
            }
            catch
            {
                // If no record file found
                return false;
            }

            // Count failure occurances
            int count = 0;
            string versionString = version.ToString();
            foreach (var line in lines)
            {
                var parts = line.Split('|');
                // Only lines with at least four fields count, which skips the blank first line.
                // The version is compared in its exact ToString form, so 2.1 and 2.1.0 are counted
                // separately.
                if (parts.Length >= 4 && parts[0].Trim() == "Failure" && parts[2].Trim() == versionString)
                {
                    count++;
                }
            }

            return count >= MaxUpdateRetryCount;
        }
    }
}
