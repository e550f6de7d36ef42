/*
 * Collects log files from several fixed folders, zips each one on its own and uploads it through a
 * beacon service on a background thread, deleting each zip once its upload succeeds. Initiate
 * creates an instance, which hooks the host's ServiceStopping event to a cancellation source, then
 * runs ZipAndTransferLogs on a new thread and disposes the instance when that returns. The loops
 * check the source before every file, so a stopping service ends the run between files, not during
 * an upload. Groups go in a fixed order: main logs, Mac logs, every top-level app-data file, the
 * named apps' logs, then app-data .log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.AgentLogging;
using ElteLix.PrintAgent.Registration;
using System.ServiceModel;
using System.Security.Cryptography;
using ElteLix.Utilities;
using System.ServiceModel.Security;
using Ionic.Zip;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Instances exist only through Initiate, and each one covers a single transfer run with its
    /// own cancellation source.
    /// </summary>
    internal sealed class RemoteLogTransferer : IDisposable
    {
        /// <summary>
        /// Subscribes to ServiceStopping at once, so Dispose must run to detach the handler;
        /// Initiate calls it after the transfer ends.
        /// </summary>
        private RemoteLogTransferer(RemoteLogTransfer remoteLogTransfer, IServiceLifetimeEvents lifetimeEvents)
        {
            if (remoteLogTransfer == null)
                throw new ArgumentNullException("remoteLogTransfer");
            if (lifetimeEvents == null)
                throw new ArgumentNullException("lifetimeEvents");

            this.remoteLogTransfer = remoteLogTransfer;
            this.lifetimeEvents = lifetimeEvents;
            this.cancellationTokenSource = new CancellationTokenSource();
            lifetimeEvents.ServiceStopping += CancelTransfer;
        }

        /// <summary>
        /// Unhooks the handler before disposing the source, so a stop signal raised after the run
        /// no longer reaches the disposed source.
        /// </summary>
        public void Dispose()
        {
            lifetimeEvents.ServiceStopping -= CancelTransfer;
            cancellationTokenSource.Dispose();
        }

        private void CancelTransfer(object sender, EventArgs e)
        {
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Non-recursive list of *.log files in the main logs folder; any error is logged as a
        /// warning and gives an empty array, so this enumerator never returns null.
        /// </summary>
        private static string[] EnumerateLogFiles()
        {
            try
            {
                var logFiles = Directory.GetFiles(EvritroPaths.EvritroLogsDirectory, "*.log");
                return logFiles;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "RemoteLogTransferer: Failed to get set of log files - !{0}!");
                return new string[0];
            }
        }

        /// <summary>
        /// The folder path is the common app-data directory, the app name and \Logs joined by plain
        /// string concatenation. A failure is logged only at debug level and yields null, which the
        /// caller skips.
        /// </summary>
        private static IEnumerable<string> EnumerateAppLogFiles(string appName)
        {
            try
            {
                var logFiles = Directory.GetFiles(EvritroPaths.EvritroCommonAppDataDirectory + appName + "\\Logs", "*.log");
                return logFiles;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionDebug(ex, $"{appName}: RemoteLogTransferer: Failed to get set of log files - !{{0}}!");
                return null;
            }
        }

        /// <summary>
        /// Top-level *.log files of the common app-data folder; null on failure.
        /// </summary>
        private static IEnumerable<string> EnumerateAppDataLogFiles()
        {
            try
            {
                var logFiles = Directory.EnumerateFiles(EvritroPaths.evritroCommonAppDataDirectoryPath,
                        "*.log", SearchOption.TopDirectoryOnly);
                return logFiles;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "RemoteLogTransferer: Failed to get set of evritro app data log files - !{0}!");
            }

            return null;
        }

        /// <summary>
        /// Every top-level file of the same folder, whatever its extension, so it also includes the
        /// .log files EnumerateAppDataLogFiles returns. Failures are swallowed without logging and
        /// give null.
        /// </summary>
        private static IEnumerable<string> EnumerateAppDataAdditionalFiles()
        {
            try
            {
                var logFiles = Directory.EnumerateFiles(EvritroPaths.evritroCommonAppDataDirectoryPath,
                        "*", SearchOption.TopDirectoryOnly);
                return logFiles;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Unlike the other enumerators, this one searches the Mac logs folder and all its
        /// subfolders.
        /// </summary>
        private static IEnumerable<string> EnumerateMacLogFiles()
        {
            try
            {
                var logFiles = Directory.EnumerateFiles(EvritroPaths.EvritroLogsDirectoryMac, "*.log", SearchOption.AllDirectories);
                return logFiles;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "RemoteLogTransferer: Failed to get set of mac log files - !{0}!");
            }

            return null;
        }

        /// <summary>
        /// Returns at once: the work runs on a new Thread, which is a foreground thread by default,
        /// and the transferer is disposed on that thread after the run.
        /// </summary>
        public static void Initiate(RemoteLogTransfer remoteLogTransfer,
            IServiceLifetimeEvents lifetimeEvents)
        {
            var transferer = new RemoteLogTransferer(remoteLogTransfer, lifetimeEvents);
            new Thread(new ParameterizedThreadStart(obj =>
            {
                transferer.ZipAndTransferLogs();
                transferer.Dispose();
            })).Start(transferer);
        }

        /// <summary>
        /// Sends one zip into the remote logs directory under the given correlation id. On success
        /// the stream stays open because the request carries it as AttachmentStream; it is disposed
        /// here only when the call throws. A null path from a failed zip makes File.Open throw, so
        /// that case is logged and returns false.
        /// </summary>
        private static bool TransferLogFile(string zippedLogFile, string correlationId, IBeaconService service)
        {
            Logger.Instance.LogDebug("Started transferring log files");

            FileStream stream = null;
            try
            {
                // can't use using() because AttachmentStream will be closed later and a end-of-upload exception will be generated
                stream = File.Open(zippedLogFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                var TransferFileRequest = new TransferFileRequest
                {
                    UploadFileInfo = new UploadFileInfo
                    {
                        FileName = Path.GetFileName(zippedLogFile),
                        AttachmentStream = stream
                    },
                    RemoteTargetDirectory = "logs",
                    CorrelationId = correlationId
                };
                service.TransferFile(TransferFileRequest);

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.LogError("RemoteLogTransferer: Failed to transfer log files - {0}", e.Message);
                stream?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// An exception that escapes any group ends the whole run and is logged once, so later
        /// groups are not tried. Cancellation returns from inside whichever group is running.
        /// </summary>
        private void ZipAndTransferLogs()
        {
            try
            {
                var logFiles = EnumerateLogFiles();

                Logger.Instance.LogDebug("{0} log files found", logFiles.Length);
                // This if has no braces and governs only the using block below, so an empty main
                // folder skips just this group and the later groups still run.
                if (logFiles.Length != 0)

                using (var beacon = new BeaconService())
                {
                    // One id for the whole main-log group, and likewise for the Mac group below;
                    // the later groups get a fresh id and service instance per file.
                    var correlationId = Guid.NewGuid().ToString();
                    foreach (var logFile in logFiles)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            return;
                        // A zip that fails gives null, the transfer then fails, and nothing is
                        // deleted.
                        var zippedLogFile = ZipLogFile(logFile);
                        if (TransferLogFile(zippedLogFile, correlationId, beacon))
                        {
                            // After successfully transferring, cleanup the files
                            Utilities.DeleteFile(zippedLogFile);
                        }
                    }
                }

                var macLogFiles = EnumerateMacLogFiles();
                if (macLogFiles != null)
                {
                    using (var beacon = new BeaconService())
                    {
                        var correlationId = Guid.NewGuid().ToString();
                        foreach (var logFile in macLogFiles)
                        {
                            if (cancellationTokenSource.IsCancellationRequested)
                                return;
                            var zippedLogFile = ZipLogFile(logFile);
                            if (TransferLogFile(zippedLogFile, correlationId, beacon))
                            {
                                // after successfully transferring, cleanup the file
                                Utilities.DeleteFile(zippedLogFile);
                            }
                        }
                    }
                }

                // These include non-.log files of the app-data folder; each is zipped and sent
                // with its own service instance and correlation id.
                var additionalFiles = EnumerateAppDataAdditionalFiles();
                if (additionalFiles != null)
                {
                    foreach (var logFile in additionalFiles)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            return;
                        if (logFile == null)
                            continue;

                        var zippedLogFile = ZipLogFile(logFile);
                        using (var beacon = new BeaconService())
                        {
                            var correlationId = Guid.NewGuid().ToString();
                            if (TransferLogFile(zippedLogFile, correlationId, beacon))
                            {
                                // after successfully transferring, cleanup the file
                                Utilities.DeleteFile(zippedLogFile);
                            }
                        }
                    }
                }

                // Fixed list of app folders; a missing or unreadable folder yields null and is
                // skipped.
                string[] appNames = { "AppSite", "Sites", "Evritro Apps", "Reconciliator", "PrintServer", "UpdateServer" };
                foreach (var appName in appNames)
                {
                    var logFiles2 = EnumerateAppLogFiles(appName);
                    if (logFiles2 != null)
                    {
                        foreach (var logFile in logFiles2)
                        {
                            if (cancellationTokenSource.IsCancellationRequested)
                                return;
                            var zippedLogFile = ZipLogFile(logFile);
                            using (var beacon = new BeaconService())
                            {
                                var correlationId = Guid.NewGuid().ToString();
                                if (TransferLogFile(zippedLogFile, correlationId, beacon))
                                {
                                    // after successfully transferring, cleanup the file
                                    Utilities.DeleteFile(zippedLogFile);
                                }
                            }
                        }
                    }
                }

                // These .log files were already in the additional-files group above, so they are
                // zipped and sent a second time here.
                var logFiles1 = EnumerateAppDataLogFiles();
                if (logFiles1 != null)
                {
                    foreach (var logFile in logFiles1)
                    {
                        if (cancellationTokenSource.IsCancellationRequested)
                            return;
                        var zippedLogFile = ZipLogFile(logFile);
                        using (var beacon = new BeaconService())
                        {
                            var correlationId = Guid.NewGuid().ToString();
                            if (TransferLogFile(zippedLogFile, correlationId, beacon))
                            {
                                // after successfully transferring, cleanup the file
                                Utilities.DeleteFile(zippedLogFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionError(ex, "RemoteLogTransferer: transfer log file failed - {0}");
            }
        }

        /// <summary>
        /// The zip name is the log's base name, an underscore, its last-write date in UTC as
        /// yyyy-MM-dd, and .zip. It has no folder part, so the zip is written relative to the
        /// process's current directory, and two logs with the same base name and date get the same
        /// zip name.
        /// </summary>
        private static string ZipLogFile(string logFile)
        {
            var timestamp = String.Format("{0:yyyy-MM-dd}", File.GetLastWriteTimeUtc(logFile));
            var zippedLogFile = String.Format("{0}_{1}.zip", Path.GetFileNameWithoutExtension(logFile), timestamp);
            try
            {
                using (var zipFile = new ZipFile())
                {
                    // An empty directory path puts the log at the root of the archive, without its
                    // source folders.
                    zipFile.AddFile(logFile, "");
                    zipFile.Save(zippedLogFile);
                }

                return zippedLogFile;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "RemoteLogTransferer: Failed to zip log file - !{0}!");
            }

            // Null tells the caller that zipping failed.
            return null;
        }

        private RemoteLogTransfer remoteLogTransfer;
        private IServiceLifetimeEvents lifetimeEvents;
        /// <summary>
        /// Cancelled by ServiceStopping and polled before each file.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
    }
}
