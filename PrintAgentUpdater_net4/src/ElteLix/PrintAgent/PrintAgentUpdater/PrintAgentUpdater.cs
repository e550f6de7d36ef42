/*
 * Specializes the base updater for the print agent by supplying the file list, the validation, and
 * the service, file, registry, shortcut and unzip steps that the base class invokes through these
 * overrides. InitializeUpdater fills updateFileList either from the rollback list or from
 * Manifest.txt plus deletions of obsolete files, and it also decides ShouldRestartSpooler.
 * ValidateUpdater then rejects an empty list, or a package whose source files are missing or lack
 * a product version where the installed file has one. StopServices and StartServices are paired:
 * the dependent-service lists filled while stopping the Print Spooler and the secure print service
 * are reused to start them again, so a stop must precede its start on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Ionic.Zip;
using Microsoft.Win32;
using ElteLix.Library;
using ElteLix.PrintAgent.Updater;

namespace ElteLix.PrintAgent.PrintAgentUpdater
{
    internal sealed class PrintAgentUpdater : UpdaterBase
    {
        /// <summary>
        /// This is the Windows service name of the Print Spooler, passed to StartService and
        /// StopService by EnablePrintSpoolerService.
        /// </summary>
        private const string PrintSpoolerServiceName = "Spooler";
        /// <summary>
        /// The flag is set at the end of InitializeUpdater and read by both StopServices and
        /// StartServices, so the spooler is restarted only when this run stopped it.
        /// </summary>
        private bool ShouldRestartSpooler;
        /// <summary>
        /// StopService fills this list when the spooler is stopped, and StartService receives it
        /// back on restart.
        /// </summary>
        private List<string> SpoolerDependentServices = new List<string>();
        /// <summary>
        /// This list holds the secure print service's dependents between StopServices and
        /// StartServices, kept apart from the inherited dependentServices list.
        /// </summary>
        private List<string> SecurePrintDependentServices = new List<string>();
        /// <summary>
        /// These file names are queued as Delete operations with an empty source on every
        /// non-rollback update.
        /// </summary>
        private static string[] DeprecatedPrintAgentFiles =
        {
            "ElteLix.PrintAgent.JobProcessor.dll",
            "ElteLix.PrintAgent.Configuration.exe",
            "ElteLix.PrintAgent.AdExporter.exe",
            "ElteLix.PrintAgent.AdExporter.exe.config",
            "ElteLix.PrintAgent.DirectoryServiceAssistant.exe",
            "ElteLix.PrintAgent.DirectoryServiceAssistant.exe.config",
            "ElteLix.PrintAgent.PortCorrectionTool.exe",
            "ElteLix.PrintAgent.PortCorrectionTool.exe.config",
            "ElteLix.PrintAgent.SecureRelease.JobManager.xap",
            "ElteLix.PrintAgent.Utilities.RunDll32.exe",
            "ElteLix.PrintAgent.Utilities.RunDll64.exe",
            "ElteLix.PrintAgent.AppProfiler.x86.dll",
            "ElteLix.PrintAgent.AppProfiler.x64.dll",
            "ElteLix.PrintAgent.PrintProfiler.exe",
            "ElteLix.Library.Net35.dll",
            "System.Threading.dll",
            @"SpoolerService\SpoolerService.exe",
            @"SpoolerService\SpoolerService.exe.config",
            @"SpoolerService\Autofac.dll",
            @"SpoolerService\Autofac.Extras.DynamicProxy2.dll",
            @"SpoolerService\Castle.Core.dll",
            @"SpoolerService\ElteLix.Communications.Contracts.dll",
            @"SpoolerService\ElteLix.Communications.Extensions.dll",
            @"SpoolerService\ElteLix.SecureRelease.Contracts.dll",
            @"SpoolerService\ElteLix.SecureRelease.Library.dll",
            @"SpoolerService\SetupGuide.exe",
            @"SpoolerService\SetupGuide.exe.config",
        };

        public PrintAgentUpdater(Usage usage, AppInfo appInfo)
            : base(usage, appInfo)
        {
        }

        public override string ServiceName
        {
            get { return Constants.PrintAgentServiceName; }
        }

        public override string[] DeprecatedPrintAgentServiceNames
        {
            get { return Constants.DeprecatedPrintAgentServiceNames; }
        }

        public string[] DeprecatedPrintSpoolerServiceNames
        {
            get { return Constants.DeprecatedPrintSpoolerServiceNames; }
        }

        /// <summary>
        /// A new array is built on each read, so a caller that changes it does not affect later
        /// reads.
        /// </summary>
        public override string[] RunningExemptions
        {
            get
            {
                return new String[]
                    {
                        "PrintProfiler.exe",
                        "SpoolerService.ClientUi.exe",
                        "SpoolerService.exe",
                        "WinSpoolerService.exe",
                    };
            }
        }

        protected override void InitializeUpdater(bool rollbackMode)
        {
            base.InitializeUpdater(rollbackMode);

            // Rollback takes its operations from GetRollbackFileList instead of the manifest and
            // queues no deletions.
            if (rollbackMode)
            {
                updateFileList.AddRange(GetRollbackFileList());
            }
            else
            {
                // Add excluded files in the manifest here.
                string[] excludedUpdateFiles = new string[] { };

                // Add copy files.
                string manifest = Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Manifest.txt");
                // Manifest.txt is read from the folder of the running executable, not the install
                // path. Each line must hold at least a source and a destination folder separated
                // by a comma, and any fields after the second are ignored.
                foreach (string itemPath in Helper.GetListFromFile(manifest))
                {
                    // <source>,<destination>
                    string[] fileOperation = itemPath.Split(',');
                    // Exclusion is a case-insensitive suffix test on the source path; with the
                    // array empty as written, nothing is skipped by it.
                    string sourceFile = fileOperation[0];

                    // The destination keeps only the source's file name; for example
                    // 'pkg/x64/a.dll,bin' gives the destination 'bin\a.dll'.
                    string destination = Path.Combine(fileOperation[1], System.IO.Path.GetFileName(sourceFile));

                    // Skip excluded files
                    if (excludedUpdateFiles.Any(exclusion => sourceFile.EndsWith(exclusion, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Skip if the package is not right bits for OS
                    if (AppInfo.Is64BitOS && sourceFile.Contains("/x86/"))
                    {
                        // Contains is case-sensitive and matches forward slashes only, so the
                        // manifest must write the folder as '/x86/' or '/x64/'. For example,
                        // 'pkg/x86/a.dll' is skipped on a 64-bit OS.
                        continue;
                    }
                    if (!AppInfo.Is64BitOS && sourceFile.Contains("/x64/"))
                    {
                        continue;
                    }
                    // Manifest lines that pass both filters become Copy operations, in file order.
                    updateFileList.Add(new FileOperation(FileOperation.Action.Copy, sourceFile, destination));
                }

                // Remove old files.
                updateFileList.AddRange(from filename in DeprecatedPrintAgentFiles select new FileOperation(FileOperation.Action.Delete, "", filename));
            }

            // Restart spooler if the installed PA is SpoolerService based. Do not restart it if installing to PrintServer role.
            ShouldRestartSpooler = !AppInfo.IsPrintServer;
            // For example, on a machine that is not a print server and has an operation ending in
            // ClientProfiler.dll, the flag stays true; on a print server it is false whatever the
            // list holds. The test runs over the whole list, so rollback operations can set it
            // too.
            ShouldRestartSpooler &= updateFileList.Any(x => x.Filename.EndsWith("ClientProfiler.dll", StringComparison.OrdinalIgnoreCase));
        }

        protected override void ValidateUpdater(bool rollbackMode)
        {
            base.ValidateUpdater(rollbackMode);

            if (rollbackMode)
            {
                // Rollback skips the manifest checks because its list does not come from
                // Manifest.txt.
                return;
            }

            // If updateFileList is empty, indicating corrup manifest.
            if (updateFileList == null || updateFileList.Count == 0)
            {
                // An empty list here means the manifest gave no usable lines, for example because
                // every line was filtered out by the bitness checks.
                throw new UpdateException(UpdateResults.InvalidManifestFile);
            }

            CheckUpdateFilesMatchManifest(updateFileList);
        }

        // Order of operation: Stop dependent service; Stop service to be removed; stop service to be upgraded
        protected override void StopServices(bool rollbackMode)
        {
            // 1. Stop dependent service.
            if (ShouldRestartSpooler)
            {
                // The list is cleared before stopping so that StartServices later restarts exactly
                // the dependents stopped now.
                SpoolerDependentServices.Clear();
                EnablePrintSpoolerService(false, SpoolerDependentServices);
            }

            // 2. Stop service to be removed.
            foreach (var service in DeprecatedPrintSpoolerServiceNames)
            {
                if (Helper.IsServiceInstalled(service))
                {
                    // dependentServices is inherited. It is cleared before each deprecated
                    // service, so each StopService call starts from an empty list.
                    dependentServices.Clear();
                    StopService(service, dependentServices);
                }
            }

            // The secure print service is stopped only when it is installed.
            if (Helper.IsServiceInstalled(Constants.SecurePrintServiceName))
            {
                SecurePrintDependentServices.Clear();
                StopService(Constants.SecurePrintServiceName, SecurePrintDependentServices);
            }

            // 3. Stop service to be upgraded.
            base.StopServices(rollbackMode);

            // NOTE: If we need to update the dependent service, stop it here, which should only be Print Spooler right now, which has no dependency and will not re-start.
        }

        protected override void UpdateFiles(bool rollbackMode)
        {
            // UnzipApps reads the .zip files from the install folder, so it must run after
            // base.UpdateFiles has placed them there.
            base.UpdateFiles(rollbackMode);
            UpdateShortcuts(rollbackMode);
            UnzipApps(rollbackMode);
            WriteAppDataPathToFile();
        }

        private void WriteAppDataPathToFile()
        {
            // The file is overwritten on each update, rollback included. It is not inside a try
            // block, so a write failure propagates out of UpdateFiles.
            File.WriteAllText(Path.Combine(AppInfo.InstallPath, "ApplicationDataPath.txt"), AppInfo.ApplicationDataPath);
        }

        /// <summary>
        /// COM registration runs in both modes; only the registry value writes below are skipped
        /// for rollback.
        /// </summary>
        protected override void UpdateRegistry(bool rollbackMode)
        {
            // NOTE: For rollback, use the asm.exe tool to restore any previous managed COM registrations.

            RegisterManagedCom();

            // Don't over-write existing registry settings for a rollback.
            if (rollbackMode)
            {
                return;
            }

            // A registry failure here is logged and does not stop the update.
            try
            {
                // For old Print Agent, we need to disable DiffLogger 
                if (RegistryOperations.DoesRegistryKeyExist(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler"))
                {
                    // TrackingMode is written as 1 only when it is absent, so an existing value is
                    // kept. The two Log values are written whenever the PrintProfiler key exists.
                    if (!RegistryOperations.DoesRegistryValueExist(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler", "TrackingMode"))
                    {
                        RegistryOperations.WriteRegistryValue(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler", "TrackingMode", 1);
                    }

                    RegistryOperations.WriteRegistryValue(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler\Log", "Enabled", 0);
                    RegistryOperations.WriteRegistryValue(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler\Log", "TraceLog", 1);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("[PrintAgentUpdater.UpdateRegistry] Failed to update Registry with error: {0}", exception.Message);
            }
        }

        protected override void UpdateServices(bool rollbackMode)
        {
            // Every failure, including the CTskMstr timeout and a nonzero exit code, is caught at
            // the end and only logged, so this method never throws to its caller.
            try
            {
                if (rollbackMode)
                {
                    // Rollback uninstalls the current service before CTskMstr.exe -service runs
                    // below.
                    if (!String.IsNullOrEmpty(ServiceName) && Helper.IsServiceInstalled(ServiceName))
                    {
                        Helper.UninstallService(ServiceName);
                        Logger.Log("[PrintAgentUpdater.UpdateServices] Successfully uninstalled {0}.", ServiceName);
                    }
                }
                else
                {
                    // Outside rollback only the deprecated agent and spooler service names are
                    // uninstalled, each only if installed.
                    foreach (var service in DeprecatedPrintAgentServiceNames)
                    {
                        if (Helper.IsServiceInstalled(service))
                        {
                            Helper.UninstallService(service);
                            Logger.Log("[PrintAgentUpdater.UpdateServices] Successfully uninstalled '{0}'", service);
                        }
                    }

                    foreach (var service in DeprecatedPrintSpoolerServiceNames)
                    {
                        if (Helper.IsServiceInstalled(service))
                        {
                            Helper.UninstallService(service);
                            Logger.Log("[PrintAgentUpdater.UpdateServices] Successfully uninstalled '{0}'", service);
                        }
                    }
                }

                // CTskMstr service is not running when update using SecurePrint.
                // CTskMstr service will be updated (removed and registered again) during SecurePrint update if the '-service' parameter is passed from SecurePrint to reginstru.exe.
                if (rollbackMode || string.Compare(RunningServiceName, ServiceName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // This runs for every rollback, and otherwise only when RunningServiceName
                    // differs from ServiceName ignoring case. The process gets 10 seconds (10000
                    // ms); on timeout it is killed before the throw, and only exit code 0 counts
                    // as success.
                    using (var registrationApp = Process.Start(new ProcessStartInfo(Path.Combine(AppInfo.InstallPath, "CTskMstr.exe"), " -service")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    }))
                    {
                        if (!registrationApp.WaitForExit(10000))
                        {
                            KillProcess(registrationApp);
                            throw new TimeoutException("Timed out in calling CTskMstr service installation");
                        }
                        else if (registrationApp.ExitCode != 0)
                        {
                            throw new ApplicationException("Error returned from calling CTskMstr service installation : " + registrationApp.ExitCode);
                        }
                    }
                }
                else
                {
                    Logger.Log("[PrintAgentUpdater.UpdateServices] Skip running CTskMstr.exe -service for re-registration.");
                }

                Logger.Log("[PrintAgentUpdater.UpdateServices] Succeeded.");
            }
            catch (Exception exception)
            {
                Logger.LogError("[PrintAgentUpdater.UpdateServices] Failed to update services with error: {0}", exception.Message);
            }
        }

        protected override void StartServices(bool rollbackMode)
        {
            // The spooler is restarted only if StopServices stopped it, and it receives the
            // dependents recorded at that time.
            if (ShouldRestartSpooler)
            {
                EnablePrintSpoolerService(true, SpoolerDependentServices);
            }
            // Installation is checked again here rather than reusing the result from stop time.
            if (Helper.IsServiceInstalled(Constants.SecurePrintServiceName))
            {
                StartService(Constants.SecurePrintServiceName, SecurePrintDependentServices);
            }
            // The agent service itself is started last, after the spooler and secure print.
            base.StartServices(rollbackMode);
        }

        // NOTE: For rollback, only try fixing the registry and services, not the actual files.
        private void UpdateShortcuts(bool rollbackMode)
        {
            // All shortcut and registry steps share one try block, so the first failure skips the
            // steps after it and is logged as ignored.
            try
            {
                // Windows 8 doesn't allow using rundll32.exe to create shortcut.
                UpdateStartMenuShortcut("GarnoDor Configuration.lnk", "Configuration.exe", null);
                UpdateStartMenuShortcut("Directory Service Assistant.lnk", "DirectoryServiceAssistant.exe", null);
                DeleteStartMenuShortcut("ElteLix.lnk");
                DeleteStartMenuShortcut("JetAdvantage Secure Print Setup Guide.lnk");
                DeleteStartMenuShortcut("Beacon Secure Release Setup Guide.lnk");
                DeleteTargetedShortcut(Path.Combine(AppInfo.InstallPath, "SpoolerService", "SetupGuide.exe"));
                DeleteTargetedShortcut(Path.Combine(AppInfo.InstallPath, "Electron", "electron.exe"));
                // Remove legacy registry setting
                RegistryOperations.DeleteRegistryValueNoThrow(@"SOFTWARE\ElteLix\PrintAgent\SecurePrintService", "UsersLocale");
            }
            catch (Exception exception)
            {
                // Ignore error.
                Logger.Log("[PrintAgentUpdater.UpdateShortcuts] Ignore exception in UpdateShortcuts(): {0}", exception.Message);
            }
        }

        private void UnzipApps(bool rollbackMode)
        {
            // Each archive is handled on its own: a failure in one is logged inside UnzipApp, and
            // the next archive is still processed.
            UnzipApp(Path.Combine(AppInfo.InstallPath, "Electron.zip"), Path.Combine(AppInfo.InstallPath, "Electron"));
            UnzipApp(Path.Combine(AppInfo.InstallPath, "SetupGuide.zip"), Path.Combine(AppInfo.InstallPath, "SetupGuide"));
            UnzipApp(Path.Combine(AppInfo.InstallPath, "JobManagement.zip"), Path.Combine(AppInfo.InstallPath, "JobManagement"));
        }

        private void UnzipApp(string zipFilePath, string destination)
        {
            try
            {
                Logger.Log("[PrintAgentUpdater.UnzipApp] Extracting files from '{0}'", zipFilePath);
                // Extraction overwrites existing files in the destination without prompting. Files
                // already there but not in the archive are left in place.
                using (ZipFile zip = ZipFile.Read(zipFilePath))
                {
                    zip.ExtractAll(destination, ExtractExistingFileAction.OverwriteSilently);
                }

                // The archive is deleted only after ExtractAll succeeds; if reading or extraction
                // throws, the zip stays in the install folder.
                File.Delete(zipFilePath);
            }
            catch (Exception exception)
            {
                Logger.LogError("[PrintAgentUpdater.UnzipApps] Failed to unzip application: {0}", exception.Message);
            }
        }

        private void RegisterManagedCom()
        {
            // JobProcessor.dll is tried first, with the longer prefixed name as the fallback. If
            // neither exists, registration is skipped and only an error is logged.
            var jobProcessorDllName = "JobProcessor.dll";
            var jobProcessorDllPath = Path.Combine(AppInfo.InstallPath, jobProcessorDllName);
            if (!File.Exists(jobProcessorDllPath))
            {
                jobProcessorDllName = "ElteLix.PrintAgent.JobProcessor.dll";
                jobProcessorDllPath = Path.Combine(AppInfo.InstallPath, jobProcessorDllName);
            }
            if (!File.Exists(jobProcessorDllPath))
            {
                Logger.LogError("[PrintAgentUpdater.RegisterManagedCom] Failed to locate JobProcess.dll");
                return;
            }

            // Delete the entry in registry if it exists to prevent an exception in regasm when trying
            // to register .net 4.0 managed dll.
            try
            {
                // The CLSID subtree is deleted before registering. DeleteSubKeyTree throws when
                // the subkey is absent, and that exception is only logged, so Regasm still runs.
                const string jpComObjectId = "{CCCC7FCC-EBFA-474D-B7B3-DDEBD36BFE7A}";
                using (RegistryKey clsidRegistryKey = Registry.ClassesRoot.OpenSubKey("CLSID", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (clsidRegistryKey == null)
                    {
                        throw new Exception("Cannot open CLSID for writing.");
                    }
                    clsidRegistryKey.DeleteSubKeyTree(jpComObjectId);
                }
            }
            catch (Exception exc)
            {
                Logger.LogError("[PrintAgentUpdater.RegisterManagedCom] Failed to clean up side-by-side version keys from COM interop - {0}", exc.Message);
            }

            // Regasm.exe comes from the directory of the runtime this process runs on, and it runs
            // silently with /codebase on the located DLL.
            using (var registrationApp = Process.Start(new ProcessStartInfo(Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "Regasm.exe"), string.Format(" /codebase /s \"{0}\"", jobProcessorDllPath))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            }))
            {
                // ExitCode is read only if the process ends within 10 seconds. A timeout or a
                // nonzero exit goes to the else branch, where KillProcess does nothing if the
                // process has already exited.
                if (registrationApp.WaitForExit(10000) && registrationApp.ExitCode == 0)
                {
                    Logger.Log("[PrintAgentUpdater.RegisterManagedCom] Successfully re-register JobProcessor.dll managed COM.");
                }
                else
                {
                    KillProcess(registrationApp);
                    Logger.LogError("[PrintAgentUpdater.RegisterManagedCom] Failed to regasm '{0}'.", jobProcessorDllPath);
                }
            }
        }

        private void CheckUpdateFilesMatchManifest(List<FileOperation> updateFileList)
        {
            // Only Copy and Replace operations are checked, because Delete operations have no
            // source file.
            foreach (var file in updateFileList.Where(o => o.FileAction == FileOperation.Action.Replace || o.FileAction == FileOperation.Action.Copy))
            {
                var destination = Path.Combine(AppInfo.InstallPath, file.Filename);
                Version sourceVersion = null, destinationVersion = null;

                // Invalid manifest file with missing file in package.
                if (!File.Exists(file.SourceFilePath))
                {
                    // A source file that is listed but missing from the package makes the manifest
                    // invalid and stops validation at the first such file.
                    throw new UpdateException(UpdateResults.InvalidManifestFile, file.SourceFilePath);
                }

                // Error scenario: source file is missing version info while the current file has version info to indicate newer bits.
                if (File.Exists(destination) && Helper.FileHasProductVersion(destination, out destinationVersion)
                    && !Helper.FileHasProductVersion(file.SourceFilePath, out sourceVersion))
                {
                    // This is reached only when the installed file exists and has a product
                    // version while the package file has none. The source is not inspected unless
                    // both earlier tests pass.
                    throw new UpdateException(UpdateResults.ExpectedFileNotFound, destination);
                }
            }
        }

        private bool EnablePrintSpoolerService(bool enabled, List<string> dependentServices)
        {
            // Returns true only when the start or stop call did not throw; exceptions are logged
            // and not rethrown.
            bool succeed = false;

            try
            {
                if (enabled)
                {
                    StartService(PrintSpoolerServiceName, dependentServices);
                }
                else
                {
                    StopService(PrintSpoolerServiceName, dependentServices);
                }

                succeed = true;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Failed to {0} the Print Spooler service", enabled ? "start" : "stop");
                if (enabled)
                {
                    // A failed start, unlike a failed stop, is also written to the Windows event
                    // log.
                    Helper.WriteEventLog(Helper.BrandedApplicationTitle, "Failed to start the Print Spooler Service after application update.", EventLogEntryType.Error);
                }
            }

            return succeed;
        }

        private static void KillProcess(Process process)
        {
            try
            {
                // HasExited is checked first because Kill on an exited process throws. Any
                // remaining exception is logged and swallowed.
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("[PrintAgentUpdater.KillProcess] Failed to end process: {0}", exception.Message);
            }
        }
    }
}
