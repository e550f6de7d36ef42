/*
 * Acts on the downloads listed in a report-agent response: first a device-collection-rules package
 * newer than the loaded profiles, then an agent update newer than the running agent. Each pick is
 * the highest-versioned download of its type that exceeds the current version and whose
 * AppliesToVersion pattern matches it. Packages are saved as versioned zips under the updates
 * folder and reused if already present. Rules zips go to the profile factory; update zips are
 * extracted, the updater's strong-name key is checked, and it is started as a separate process.
 * The downloadingInProgress flag keeps update downloads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Ionic.Zip;

using ElteLix.AssetManagement.Asset;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal static class UpdatesProcessor
    {
        public static string RulesPackagePrefix
        {
            get { return "DeviceCollectionRules-"; }
        }

        public static string UpdaterPackagePrefix
        {
            get { return "PrintAgentUpdate-"; }
        }

        public static string UpdaterExecutable
        {
            get
            {
                // The macOS updater is a shell script, which StartUpdater runs through /bin/sh
                // rather than directly.
                return Utilities.MacOS ? "PrintAgentUpdater.sh" : "PrintAgentUpdater.exe";
            }
        }

        /// <summary>
        /// Set to 1 by the update work while a download-and-start is running and back to 0 when it
        /// ends, always through Interlocked so concurrent callers see one owner.
        /// </summary>
        private static int downloadingInProgress = 0;

        /// <summary>
        /// Download types GetSaveFileName accepts; any other type is rejected before a file name is
        /// built.
        /// </summary>
        static AgentDownloadType[] knownDownloadTypes = new[] { AgentDownloadType.WindowsUpdate, AgentDownloadType.MacUpdate, AgentDownloadType.JalvitorUpdate, AgentDownloadType.DeviceCollectionRules };

        public static void ProcessAgentDownloads(ElteLix.PrintAgent.Contracts.ReportAgentResponse reportAgentResponse)
        {
            if (reportAgentResponse == null || reportAgentResponse.Downloads == null)
            {
                return;
            }
            // With CancellationToken.None every ThrowIfCancellationRequested below is a no-op and
            // the download wait loop is never told to cancel.
            CancellationToken ct = CancellationToken.None;
            // Rules go first, and ProcessRulesUpdate catches its own exceptions, so a failed rules
            // update does not stop the agent update check.
            ProcessRulesUpdate(reportAgentResponse, ct);
            ProcessAutoUpdate(reportAgentResponse, ct);
        }

        private static void ProcessRulesUpdate(ElteLix.PrintAgent.Contracts.ReportAgentResponse reportAgentResponse, CancellationToken ct)
        {
            // With no profiles loaded the current version is 0.0, so any rules download with a
            // positive version can qualify.
            var currentVersion = AssetDataCollectorProfileFactory.Factory.LoadedProfilesVersion ?? new Version();
            var filteredRuleUpdate = GetLatestUpdate(reportAgentResponse.Downloads, currentVersion, AgentDownloadType.DeviceCollectionRules);

            if (filteredRuleUpdate == null)
            {
                Logger.LogVerbose("[UpdatesProcessor] (ProcessRulesUpdate) No suitable device-collection-rules update found.");
                return;
            }

            try
            {
                var updaterPackagePath = DownloadUpdater(filteredRuleUpdate, ct);
                // The saved zip is deleted only after the factory has taken the package; if saving
                // throws, the catch below skips the delete, and the file stays for DownloadUpdater
                // to reuse next time.
                AssetDataCollectorProfileFactory.Factory.SaveDistributionPackage(updaterPackagePath, filteredRuleUpdate.Version, true);
                Utilities.DeleteFileNoThrow(updaterPackagePath);

                Logger.Log("[UpdatesProcessor] (ProcessRulesUpdate) Downloaded and applied new profile rules with version '{0}'.", filteredRuleUpdate.Version);
            }
            catch (Exception exc)
            {
                Logger.LogError("[UpdatesProcessor] (ProcessRulesUpdate) Exception occured - {0}", exc.Message);
            }
        }

        private static void ProcessAutoUpdate(ElteLix.PrintAgent.Contracts.ReportAgentResponse reportAgentResponse, CancellationToken ct)
        {
            if (AutomaticUpdateDisabled())
            {
                Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) Automatic updates disabled in the registry.");
                return;
            }

            var currentVersion = LocalConfig.Current.CurrentVersion ?? new Version();
            // An unrecognised agent type throws here, outside any try, so the exception leaves
            // ProcessAgentDownloads.
            AgentDownloadType downloadType = AgentDownloadTypeFor(LocalConfig.Current.PrintAgentType);
            var filteredUpdate = GetLatestUpdate(reportAgentResponse.Downloads, currentVersion, downloadType);

            if (filteredUpdate == null)
            {
                Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) No suitable GarnoDor updates found.");
                return;
            }

            WaitCallback doProcessAutoUpdate = delegate
            {
                // Only the caller that changes the flag from 0 to 1 proceeds; a second update
                // arriving while one is downloading or starting is logged and dropped.
                if (Interlocked.CompareExchange(ref downloadingInProgress, 1, 0) != 0)
                {
                    Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) Another downloading is in progress, skip current one ...");
                    return;
                }
                try
                {
                    var updaterPackagePath = DownloadUpdater(filteredUpdate, ct);
                    StartUpdater(updaterPackagePath, ct);
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) Operation cancelled.");
                }
                catch (Exception exc)
                {
                    Logger.LogError("[UpdatesProcessor] (ProcessAutoUpdate) Exception occured - {0}", exc.Message);
                }
                finally
                {
                    // Runs after success, cancellation or failure, so a failed attempt never
                    // blocks later updates.
                    Interlocked.Exchange(ref downloadingInProgress, 0);
                }
            };

            // A long-running job processor queues the work on the thread pool and returns at once;
            // otherwise the download and updater start happen synchronously on the calling thread.
            if (Utilities.JobProcessorLongRunning)
            {
                ThreadPool.QueueUserWorkItem(doProcessAutoUpdate);
            }
            else
            {
                doProcessAutoUpdate(null);
            }
        }

        private static AgentDownloadType AgentDownloadTypeFor(ElteLix.PrintAgent.Contracts.PrintAgentType printAgentType)
        {
            switch (LocalConfig.Current.PrintAgentType)
            {
                case PrintAgentType.Windows:
                    return AgentDownloadType.WindowsUpdate;

                case PrintAgentType.Mac:
                    return AgentDownloadType.MacUpdate;

                case PrintAgentType.Jalvitor:
                    return AgentDownloadType.JalvitorUpdate;

                default:
                    throw new ArgumentException(string.Format("Unrecognized PrintAgentType: {0}", printAgentType), "printAgentType");
            }
        }

        private static bool AutomaticUpdateDisabled()
        {
            return LocalConfig.Current.AutomaticUpdateDisabled();
        }

        private static AgentDownload GetLatestUpdate(IEnumerable<AgentDownload> downloads, Version currentVersion, AgentDownloadType downloadType)
        {
            // Keeps only downloads of the requested type that are strictly newer than the current
            // version and applicable to it, then takes the highest version. For example, with 5.0
            // current, downloads 5.1 and 5.2 both applicable give 5.2. No match, including an
            // empty list, gives null.
            return downloads.Where(d => d.Version > currentVersion && d.Type == downloadType && Applicable(d.AppliesToVersion, currentVersion)).OrderByDescending(d => d.Version).FirstOrDefault();
        }

        private static bool Applicable(string appliesTo, Version version)
        {
            try
            {
                string[] wheres = appliesTo.Split(separator: '.');
                // Build and Revision are -1 when the Version was created without them. For
                // example, new Version() is 0.0, so a pattern "0.0.0" fails on the third part.
                int[] myVersion = new int[] { version.Major, version.Minor, version.Build, version.Revision };

                for (int i = 0; i < Math.Min(wheres.Length, myVersion.Length); i++)
                {
                    if (wheres[i] == "*")
                    {
                        continue;
                    }
                    if (Int32.Parse(wheres[i]) != myVersion[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        private static string DownloadUpdater(AgentDownload downloadDefinition, CancellationToken cancellationToken)
        {
            if (downloadDefinition == null)
            {
                throw new ArgumentNullException("downloadDefinition");
            }

            cancellationToken.ThrowIfCancellationRequested();

            Uri uri = new Uri(downloadDefinition.DownloadLink);
            Utilities.EnsureFolderCreated(LocalConfig.Current.UpdatesPath);
            string saveFilename = GetSaveFileName(downloadDefinition);

            // The file name depends only on the type and version, so an earlier complete download
            // of the same package is reused. A leftover file that isn't a valid zip is downloaded
            // again.
            if (File.Exists(saveFilename) && ZipFile.IsZipFile(saveFilename))
            {
                Logger.Log("[UpdatesProcessor] (DownloadUpdater) updater already downloaded - '{0}'", saveFilename);
                return saveFilename;
            }

            Logger.Log("[UpdatesProcessor] (DownloadUpdater) Downloading updater... from '{0}' to '{1}'", uri, saveFilename);
            using (WebClient client = new WebClient() { Proxy = LocalConfig.Current.WebProxy })
            {
                int completed = 0;
                Exception downloadError = null;
                // Runs when the asynchronous download finishes. It turns an error or cancellation
                // into downloadError and removes the partial file. Setting completed in finally
                // lets the wait loop end even if this handler itself throws.
                Action<object, AsyncCompletedEventArgs> waitCompleted = (sender, args) =>
                {
                    try
                    {
                        if (args.Error != null || args.Cancelled)
                        {
                            if (args.Error != null)
                            {
                                Logger.LogError("[UpdatesProcessor] (DownloadUpdater) DownloadFileCompleted with error - {0}", args.Error.Message);
                            }
                            Utilities.DeleteFileNoThrow(saveFilename);
                            downloadError = args.Error ?? new OperationCanceledException();
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.LogError("[UpdatesProcessor] (DownloadUpdater) DownloadFileCompleted action has exception - {0}", exc.Message);
                    }
                    finally
                    {
                        completed = 1;
                    }
                };
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(waitCompleted.Invoke);

                // On macOS the download is synchronous, so it is marked complete directly. Its
                // exceptions leave the method straight from this call.
                if (Utilities.MacOS)
                {
                    client.DownloadFile(uri, saveFilename);
                    completed = 1;
                }
                else
                {
                    client.DownloadFileAsync(uri, saveFilename);
                }

                // Polls every 100 ms until the handler reports completion. WaitOne returns true
                // only once the token is cancelled, and then the asynchronous download is asked to
                // stop.
                while (Thread.VolatileRead(ref completed) == 0)
                {
                    if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100)))
                    {
                        Logger.Log("[UpdatesProcessor] (DownloadUpdater) Updater download canceled by service");
                        client.CancelAsync();
                    }
                }
                if (downloadError != null)
                {
                    // The download error is rethrown only after completion, so the caller sees it
                    // as the method's own exception.
                    throw downloadError;
                }
            }

            return saveFilename;
        }

        private static void StartUpdater(string updaterPackagePath, CancellationToken cancellationToken)
        {
            if (UpdaterHelper.IsKnownUpdaterRunning())
            {
                Logger.Log("[UpdatesProcessor] (StartUpdater) Another Updater instance is already running. Skip current one.");
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            string updatesWorkingPath = LocalConfig.Current.UpdatesWorkingPath;
            // The working folder is cleared before extracting, so files from an earlier updater
            // package can't mix with this one.
            Utilities.DeleteDirectoryNoThrow(updatesWorkingPath, true);

            cancellationToken.ThrowIfCancellationRequested();
            using (ZipFile zipFile = ZipFile.Read(updaterPackagePath))
            {
                ExtractAll(zipFile, updatesWorkingPath);
                Logger.Log("[UpdatesProcessor] (StartUpdater) Updater package extracted to '{0}'", updatesWorkingPath);
            }

            cancellationToken.ThrowIfCancellationRequested();
            string updaterToRun = Path.Combine(updatesWorkingPath, UpdaterExecutable);
            if (!File.Exists(updaterToRun))
            {
                Logger.LogError("[UpdatesProcessor] (StartUpdater) Cannot find updater: '{0}'", updaterToRun);
                return;
            }

            if (!IsAssemblyTrusted(updaterToRun))
            {
                Logger.LogError("[UpdatesProcessor] (StartUpdater) Cannot run updater: '{0}' as file can not be trusted.", updaterToRun);
                return;
            }

            // Yields "/INITIATORSESSIONID:-1"; on macOS it is replaced, because the script path
            // becomes the only argument to /bin/sh, quoted so paths with spaces stay whole.
            string arguments = string.Format(CultureInfo.InvariantCulture, "{0}:-1", "/INITIATORSESSIONID");
            if (Utilities.MacOS)
            {
                arguments = string.Format("\"{0}\"", updaterToRun);
                updaterToRun = "/bin/sh";
            }
            Process.Start(updaterToRun, arguments);
            Logger.Log("[UpdatesProcessor] (StartUpdater) Starting updater \"{0}\" {1}", updaterToRun, arguments);
        }

        private static void ExtractAll(ZipFile zipFile, string extractTo)
        {
            if (!Utilities.MacOS)
            {
                zipFile.ExtractAll(extractTo);
                return;
            }
            // Each resolved entry path must start with the base folder plus a trailing separator.
            // Without the separator, a sibling such as "work2" would pass a check against "work".
            // An entry like "../x.sh" resolves outside the base folder and throws.
            string basePath = Path.GetFullPath(extractTo);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            foreach (ZipEntry ze in zipFile.Entries)
            {
                string extractpath = Path.GetFullPath(Path.Combine(extractTo, ze.FileName));
                if (!extractpath.StartsWith(basePath, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(string.Format("Package entry '{0}' resolves outside of '{1}'", ze.FileName, extractTo));
                }
                // Parent folders are created for every entry, so directory entries need no further
                // work and files can be opened for writing.
                Directory.CreateDirectory(Path.GetDirectoryName(extractpath));
                if (!ze.IsDirectory)
                {
                    using (FileStream output = File.OpenWrite(extractpath))
                    {
                        ze.Extract(output);
                    }
                    Logger.Log("[UpdatesProcessor] (ExtractAll) extract {0} to '{1}'", ze.FileName, extractpath);
                }
            }
        }

        private static bool IsAssemblyTrusted(string fullPath)
        {
            if (Utilities.MacOS) return true;

            // The only accepted key token is the one of the running assembly, so the updater must
            // be signed with the same strong-name key.
            List<byte[]> knownPublicKeyTokens = new List<byte[]>()
            {
                Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken(),
            };

            try
            {
                AssemblyName an = AssemblyName.GetAssemblyName(fullPath);
                byte[] publickeytoken = an.GetPublicKeyToken();
                bool wasVerified = false;
                // Requires a non-empty public key token and a forced strong-name signature check
                // that both succeeds and reports the file as verified. Any other outcome returns
                // false.
                if (publickeytoken == null || publickeytoken.Length == 0 || !StrongNameSignatureVerificationEx(fullPath, true, ref wasVerified) || !wasVerified)
                {
                    return false;
                }
                return knownPublicKeyTokens.Any(t => t.SequenceEqual(publickeytoken));
            }
            catch (Exception exc)
            {
                Logger.LogWarning("[UpdatesProcessor] (IsAssemblyTrusted) Cannot identify assembly '{0}' publickey token: '{1}'", fullPath, exc.Message);
                return false;
            }
        }

        /// <summary>
        /// The native function uses one-byte booleans, hence the U1 marshaling on the result and
        /// both flags.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        private static string GetSaveFileName(AgentDownload downloadDefinition)
        {
            if (knownDownloadTypes.All(x => downloadDefinition.Type != x))
            {
                throw new InvalidOperationException("Unrecognized download definition: " + downloadDefinition.Type);
            }

            // For example, a WindowsUpdate download with version 5.1.2 is saved as
            // "PrintAgentUpdate-5.1.2.zip" in the updates folder, while rules downloads use the
            // DeviceCollectionRules- prefix.
            string prefix = downloadDefinition.Type == AgentDownloadType.DeviceCollectionRules ? RulesPackagePrefix : UpdaterPackagePrefix;
            return Path.Combine(LocalConfig.Current.UpdatesPath, string.Format("{0}{1}.zip", prefix, downloadDefinition.Version));
        }
    }
}
