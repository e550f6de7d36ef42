/*
 * Gathers agent log files, zips each one separately into the temp folder, and uploads it through a
 * beacon service channel, tagging every upload of one run with the same correlation id. Initiate
 * builds an instance that subscribes to the service's ServiceStopping event. It then runs
 * ZipAndTransferLogs either on the thread pool or synchronously, depending on
 * Utilities.JobProcessorLongRunning. File discovery combines the agent log folder, hashed copies
 * of per-application logs, one network settings file and, on macOS, system and per-user logs. A
 * stop request cancels the shared token, which is checked after each zip and each upload. The run
 * always ends by disposing the instance, which unsubscribes from the event and releases the token
 * source.
 */
using System;
using Ionic.Zip;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Collections.Generic;

using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    internal sealed class RemoteLogTransferer : IDisposable
    {
        /// <summary>
        /// The constructor creates this, Dispose sets it to null, and CancelTransfer and
        /// ZipAndTransferLogs both use it. It doubles as the lock object between Dispose and
        /// CancelTransfer.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private IServiceLifetimeEvents lifetimeEvents;
        private Contracts.AgentSettings.RemoteLogTransfer remoteLogTransfer;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteLogTransferer" /> class.
        /// </summary>
        /// <param name="remoteLogTransfer">Represents the remote log transfer configuration.</param>
        /// <param name="lifetimeEvents">Represents the service lifetime events that will be taken into
        /// account while transferring files.</param>
        private RemoteLogTransferer(Contracts.AgentSettings.RemoteLogTransfer remoteLogTransfer, IServiceLifetimeEvents lifetimeEvents)
        {
            if (remoteLogTransfer == null)
                throw new ArgumentNullException("remoteLogTransfer");
            if (lifetimeEvents == null)
                throw new ArgumentNullException("lifetimeEvents");

            this.remoteLogTransfer = remoteLogTransfer;
            this.lifetimeEvents = lifetimeEvents;
            this.cancellationTokenSource = new CancellationTokenSource();
            // The subscription is removed in Dispose, which ZipAndTransferLogs calls when it
            // finishes.
            lifetimeEvents.ServiceStopping += this.CancelTransfer;
        }

        /// <summary>
        /// Stops listening for service stop events and releases the cancellation source.
        /// </summary>
        public void Dispose()
        {
            this.lifetimeEvents.ServiceStopping -= this.CancelTransfer;
            if (this.cancellationTokenSource != null)
            {
                // The source is disposed and the field set to null inside the same lock that
                // CancelTransfer takes. A stop event that arrives later therefore finds null and
                // never cancels a disposed source.
                lock (this.cancellationTokenSource)
                {
                    this.cancellationTokenSource.Dispose();
                    this.cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Cancels the file transfer task if it is running.
        /// </summary>
        private void CancelTransfer(object sender, EventArgs e)
        {
            Logger.Log("[RemoteLogTransferer.CancelTransfer] Service stopping, cancelling log transfer.");
            // The field is read once into a local so the lock target cannot change underneath. It
            // is checked again inside the lock because Dispose may have cleared it in the
            // meantime.
            var source = this.cancellationTokenSource;
            if (source != null)
            {
                lock (source)
                {
                    if (this.cancellationTokenSource != null)
                        this.cancellationTokenSource.Cancel();
                }
            }
        }

        private static string[] EnumerateLogFiles()
        {
            // ToArray runs the whole discovery before any zipping starts, so every hashed copy has
            // already been made when the count is logged.
            return EnumerateAppDataLogFiles().Concat(EnumerateAppDataAdditionalFiles()).Concat(EnumerateMacLogFiles()).ToArray();
        }

        /// <summary>
        /// Returns paths to copies, not to the originals. Each run first deletes the Uploaded
        /// folder left by the previous run, then copies every top-level file of the application's
        /// log folder into a fresh Uploaded folder.
        /// </summary>
        private static IEnumerable<string> EnumerateAppLogFiles(string appName)
        {
            var directory = Path.Combine(LocalConfig.Current.ApplicationDataPath, "Logs", appName);
            if (!Directory.Exists(directory)) return new string[0];

            var uploadedFilesDirectory = Path.Combine(directory, "Uploaded");
            if (Directory.Exists(uploadedFilesDirectory))
            {
                // The folder is removed before the files are listed, and File.Copy below does not
                // overwrite, so stale copies must be gone first.
                Directory.Delete(uploadedFilesDirectory, true);
            }

            var result = from file in Directory.GetFiles(directory, "*.*")
                         orderby file
                         select file;
            // The Uploaded folder is created after the listing, so its copies are never listed as
            // source files.
            Directory.CreateDirectory(uploadedFilesDirectory);
            ICollection<string> files = new List<string>();
            foreach (var logFile in result)
            {
                var filename = Path.GetFileName(logFile);
                var sha256 = new SHA256CryptoServiceProvider();
                // File names are replaced by a URL-safe base64 SHA-256 of the name, so the
                // original name is not uploaded; the extension is part of the hashed name, so
                // files that differ only by extension get distinct copy names.
                var hashedName = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(filename))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var updatedLogFilePath = Path.Combine(uploadedFilesDirectory, $"{appName}-{ hashedName }.log");

                File.Copy(logFile, updatedLogFilePath);

                files.Add(updatedLogFilePath);
            }
            return files;
        }

        /// <summary>
        /// Top-level *.log and *.bak files are sorted by path and come first, followed by the
        /// hashed copies for the three application folders in a fixed order.
        /// </summary>
        private static IEnumerable<string> EnumerateAppDataLogFiles()
        {
            if (!Directory.Exists(LocalConfig.Current.LogsPath)) return new string[0];
            return (from file in Directory.GetFiles(LocalConfig.Current.LogsPath, "*.log").Concat(Directory.GetFiles(LocalConfig.Current.LogsPath, "*.bak"))
                    orderby file
                    select file).Concat(EnumerateAppLogFiles("Notifications"))
                   .Concat(EnumerateAppLogFiles("JobManagement"))
                   .Concat(EnumerateAppLogFiles("SetupGuide"));
        }

        private static IEnumerable<string> EnumerateAppDataAdditionalFiles()
        {
            // This yields at most one file, the cached network configuration, and nothing if the
            // settings cache folder is missing.
            if (!Directory.Exists(LocalConfig.Current.SettingsCachePath)) return new string[0];
            return (from file in Directory.GetFiles(LocalConfig.Current.SettingsCachePath, "NetworkConfig.cache")
                    orderby file
                    select file);
        }
        private static IEnumerable<string> EnumerateMacLogFiles()
        {
            // Returns an empty list unless Utilities.MacOS is set.
            if (!Utilities.MacOS) return new string[0];
            List<string> files = new List<string>();

            if (Directory.Exists("/var/log/com.evritro.GarnoDor"))
            {
                // Up to 10 *.asl files are taken, sorted by path in descending order. The *.log
                // files below are taken in directory order, up to 10.
                files.AddRange((from file in Directory.GetFiles("/var/log/com.evritro.GarnoDor", "*.asl")
                                orderby file descending
                                select file).Take(10));
                files.AddRange((from file in Directory.GetFiles("/var/log/com.evritro.GarnoDor", "*.log")
                                select file).Take(10));
            }

            // Utilities.MacOS is also true on other Unix systems, which have no /Users.
            foreach (var userDir in Directory.Exists("/Users") ? Directory.GetDirectories("/Users") : new string[0])
            {
                var sha256 = new SHA256CryptoServiceProvider();
                // The user's folder name after "/Users/" is hashed the same way as file names
                // above, so the copy names do not reveal the account name.
                var hashedName = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(userDir.Substring("/Users/".Length)))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var directory = userDir + "/Library/Logs/SetupGuide";
                if (Directory.Exists(directory))
                {
                    var logFile = directory + "/log.log";
                    if (File.Exists(logFile))
                    {
                        var newLogFile = directory + "/SetupGuide-" + hashedName + ".log";
                        // The copy is written beside the original and overwritten on each run. It
                        // is not removed after upload.
                        File.Copy(logFile, newLogFile, true);
                        files.Add(newLogFile);
                    }
                }
                directory = userDir + "/Library/Logs/Notifications";
                if (Directory.Exists(directory))
                {
                    var logFile = directory + "/log.log";
                    if (File.Exists(logFile))
                    {
                        var newLogFile = directory + "/Notifications-" + hashedName + ".log";
                        File.Copy(logFile, newLogFile, true);
                        files.Add(newLogFile);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Starts asynchronous execution to zip and transfer log files using a background task.
        /// </summary>
        /// <param name="remoteLogTransfer">Represents the remote log transfer configuration.</param>
        /// <param name="lifetimeEvents">Represents the service lifetime events to account for while transferring files.</param>
        public static void Initiate(Contracts.AgentSettings.RemoteLogTransfer remoteLogTransfer, IServiceLifetimeEvents lifetimeEvents)
        {
            Logger.Log("[RemoteLogTransferer.Initiate] Starting remote log transfer task...");
            var transferer = new RemoteLogTransferer(remoteLogTransfer, lifetimeEvents);
            // The callback ignores its state argument, so it can also be called directly with
            // null.
            WaitCallback action = a => transferer.ZipAndTransferLogs();

            // When the setting is off, Initiate blocks until all logs are processed.
            if (Utilities.JobProcessorLongRunning)
                ThreadPool.QueueUserWorkItem(action);
            else
                action(null);
        }

        /// <summary>
        /// Every failure is caught and logged, so one failed upload only leaves that file out of
        /// the sent count and the loop moves on.
        /// </summary>
        private static bool TransferLogFile(string zippedLogFile, string correlationId, IBeaconService service)
        {
            try
            {
                Logger.Log("[RemoteLogTransferer.TransferLogFile] Transferring log file '{0}' [CorrelationId='{1}'].", zippedLogFile, correlationId);
                using (var fs = File.OpenRead(zippedLogFile))
                    service.StoreLog(Path.GetFileName(zippedLogFile), correlationId, fs);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[RemoteLogTransferer.TransferLogFile] An unexpected error occurred while transferring the log file '{0}'. {1}", zippedLogFile, e.Message);
            }
            return false;
        }

        private void ZipAndTransferLogs()
        {
            try
            {
                // The sortable "s" format is used with its colons turned into hyphens, so the id
                // contains no colons. One id is shared by all files of this run.
                var correlationId = DateTime.UtcNow.ToString("s").Replace(':', '-');
                var logs = EnumerateLogFiles();
                Logger.Log("[RemoteLogTransferer.ZipAndTransferLogs] {0} log files discovered.", logs.Length);
                // The channel is created once and reused for every file, with a ten-minute
                // timeout.
                var channel = Communication.Channels.CreateNewBeaconService(TimeSpan.FromMinutes(10));
                var sent = 0;
                foreach (var logFile in logs)
                {
                    // A null result means zipping failed. That file is skipped and counts as not
                    // sent.
                    var zipPath = ZipLogFile(logFile);
                    // If a stop was requested while zipping, the new zip is deleted before the
                    // cancellation exception leaves the loop, so it is not left in the temp
                    // folder.
                    if (cancellationTokenSource.Token.IsCancellationRequested && !string.IsNullOrEmpty(zipPath)) Utilities.DeleteFileNoThrow(zipPath);
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    if (!string.IsNullOrEmpty(zipPath))
                    {
                        if (TransferLogFile(zipPath, correlationId, channel)) sent++;
                        // The zip is deleted whether or not the upload succeeded.
                        Utilities.DeleteFileNoThrow(zipPath);
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                }
                Logger.Log(
                    "[RemoteLogTransferer.ZipAndTransferLogs] Finished remote log transfer task. {0}/{1} log files transferred.",
                    sent,
                    logs.Length);
            }
            catch (OperationCanceledException)
            {
                Logger.LogWarning("[RemoteLogTransferer.ZipAndTransferLogs] Cancelled log transfer.");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[RemoteLogTransferer.ZipAndTransferLogs] An unexpected error occurred while transferring log files. {0}", e.Message);
            }
            // This runs after either catch block and after normal completion. It unsubscribes from
            // ServiceStopping and disposes the token source, so the instance cannot be used again.
            this.Dispose();
        }

        /// <summary>
        /// Creates a zip archive that contains the content of a specified source file.
        /// </summary>
        /// <param name="logFile">The files that is to be archived.</param>
        /// <returns>Returns the absolute path to the zip archive if the file has been successfully zipped; otherwise returns null.</returns>
        /// <remarks>File paths have to be absolute otherwise there is no guarantee that zipping or unzipping will work. This method ensures that
        /// file paths passed to the underlying Ionic.Zip library are absolute.</remarks>
        private static string ZipLogFile(string logFile)
        {
            Logger.Log("[RemoteLogTransferer.ZipLogFile] Zipping log file '{0}'.", logFile);
            try
            {
                // The zip is named after the source file name alone in the temp folder. Because
                // each zip is deleted after upload before the next one is made, source files with
                // the same name in different folders can safely reuse this path.
                var zippedLogFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(logFile)) + ".zip";
                if (File.Exists(zippedLogFile))
                    Utilities.DeleteFileNoThrow(zippedLogFile);
                using (var zip = new ZipFile(zippedLogFile))
                {
                    // The empty directory argument puts the file at the root of the archive,
                    // without its source folders.
                    zip.AddFile(logFile, string.Empty);
                    zip.Save();
                }
                return zippedLogFile;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[RemoteLogTransferer.ZipLogFile] An unexpected error occurred while zipping the log file '{0}'. {1}", logFile, e.Message);
            }
            // Every zipping failure ends here, which is why callers test for null or empty.
            return null;
        }
    }
}
