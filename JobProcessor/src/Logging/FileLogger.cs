using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace ElteLix.PrintAgent.Logging
{
    /// <summary>
    /// FileLogger provides a simple thread-safe log to file implementation.
    /// File based rotation is supported by specifying file sizes in MaxSizeMB,
    /// when log file rotation occurs, older files are moved to an archive folder.
    /// </summary>
    public sealed class FileLogger : FormattedLogger, IDisposable
    {
        /// <summary>
        /// Null when the size limit is not positive, after a failed open, or after Dispose. Log
        /// then drops every message.
        /// </summary>
        private FileStream fileStream;
        private readonly object lockObj = new object();
        /// <summary>
        /// Guards the archive folder separately from lockObj, so background tidying never blocks
        /// writes.
        /// </summary>
        private readonly object archiveLockObj = new object();

        /// <summary>
        /// Create a FileBased log maintainer that will emit logs to files in a specific location.
        /// </summary>
        /// <param name="sourceName">the name of the application/component for which the log is being produced</param>
        /// <param name="logFolder">the folder in which the new log file should exist</param>
        /// <param name="includeVerbose">should verbose lines be produced?</param>
        /// <param name="autoFlush">flush after every write?</param>
        /// <param name="maxFileSizeInBytes">maximum log file size before it gets archived</param>
        public FileLogger([NotNull] string sourceName, [NotNull] string logFolder, bool includeVerbose, bool autoFlush, long maxFileSizeInBytes)
        {
            ValidateArgumentNotEmpty(nameof(sourceName), sourceName);
            ValidateArgumentNotEmpty(nameof(logFolder), logFolder);

            IncludeVerbose = includeVerbose;
            AutoFlush = autoFlush;
            MaxLogSizeInBytes = maxFileSizeInBytes;

            // A failure here is not thrown. It goes to Trace and the logger is disposed, so later
            // messages are dropped.
            try
            {
                SourceName = sourceName;
                LogFilename = Path.Combine(logFolder, sourceName + ".log");
                LogArchiveFolder = Path.Combine(logFolder, sourceName + "LogArchive");

                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }

                // Appends to an existing log rather than truncating it.
                PrepareLogStream(true);
            }
            catch (Exception ex)
            {
                LogLogError("Failed to initialize log file with errors: {0}", ex.Message);
                Dispose();
            }
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~FileLogger()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns up to maxCount archived files for this source, newest first.
        /// </summary>
        public IEnumerable<string> GetArchivedFiles(int maxCount = 2)
        {
            var sourceFile = Path.GetFileNameWithoutExtension(LogFilename);
            lock (archiveLockObj)
            {
                var info = new DirectoryInfo(LogArchiveFolder);
                if (!info.Exists) return Enumerable.Empty<string>();
                return info.GetFileSystemInfos(sourceFile + "*.*").OfType<FileInfo>()
                    .OrderByDescending(f => f.LastWriteTimeUtc).Select(fi => fi.FullName).Take(maxCount);
            }
        }

        /// <summary>
        /// Manual Log Rotation - Forces the log file to be archived. 
        /// Used in conjunction with LogFile.GetArchivedFiles, enabling applications 
        /// to manage the rotation of log files and their subsequent handling.
        /// </summary>
        public void RotateNow()
        {
            // Waits up to 10 seconds for the background tidy, outside lockObj so logging can
            // continue meanwhile. If rotation fails before the tidy starts, nothing signals and
            // the full wait elapses.
            using (var archivedEvent = new ManualResetEvent(false))
            {
                lock (lockObj)
                {
                    if (fileStream == null) return;
                    RotateLogFile(archivedEvent);
                }
                archivedEvent.WaitOne(10000, false);
            }
        }

        /// <summary>
        /// Handles the logging of plain messages - only for internal use.
        /// </summary>
        /// <param name="messageType">the MessageType of the message</param>
        /// <param name="message">the message to log</param>
        protected override void Log(MessageType messageType, string message)
        {
            if (fileStream == null || IsDisposed) 
                return;

            // Each message becomes one UTF-8 line ending in CRLF.
            var bytes = Encoding.UTF8.GetBytes(message + "\r\n");

            lock (lockObj)
            {
                try
                {
                    fileStream.Write(bytes, 0, bytes.Length);

                    if (AutoFlush) fileStream.Flush();

                    // Checked after the write, so a file can exceed the limit by one message
                    // before rotation.
                    if (fileStream.Position > MaxLogSizeInBytes)
                    {
                        RotateLogFile();
                    }
                }
                catch (Exception e)
                {
                    LogLogError("Failed to write log file with errors: {0}", e.Message);
                    // A single failed write disposes the logger, and every later message is
                    // dropped.
                    Dispose();
                }
            }
        }

        private void ValidateArgumentNotEmpty(string name, string arg)
        {
            // Rejects null, empty and whitespace-only values.
            if (string.IsNullOrEmpty(arg) || arg.Trim().Length == 0)
                throw new ArgumentException(name + " cannot be empty");
        }

        private void PrepareLogStream(bool append)
        {
            // A non-positive limit disables file output: no stream is opened and every message is
            // dropped.
            if (MaxLogSizeInBytes <= 0) return;

            // If for some unnatural reason constant the file is held open this will timeout.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                try
                {
                    // FileShare.Read lets other processes read the log while it is being written.
                    this.fileStream = new FileStream(LogFilename, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                    break;
                }
                catch (IOException)
                {
                    if (attempt == 4)
                        throw;
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Reports the logger's own problems to Trace, never to the log file, and swallows any
        /// error.
        /// </summary>
        private void LogLogError(string format, params object[] args)
        {
            try
            {
                var appLogFormat = string.Format(format, args);
                System.Diagnostics.Trace.WriteLine(SourceName + " : " + appLogFormat);
            }catch{}
        }

        /// <param name="archivedEvent"><c>EventWaitHandle</c> signalled when log file is archived</param>
        private void RotateLogFile(EventWaitHandle archivedEvent = null)
        {
            var folder = Path.GetDirectoryName(LogFilename);
            var filename = Path.GetFileNameWithoutExtension(LogFilename);

            // Sortable local time with ':' replaced, giving e.g.
            // "Agent_<yyyy-MM-ddTHH-mm-ss>.log". Further rotations in the same second get a
            // numeric suffix so earlier archives are kept.
            var date = DateTime.Now.ToString("s").Replace(":", "-");
            var archiveFilename = Path.Combine(LogArchiveFolder, string.Format("{0}_{1}.log", filename, date));
            for (var n = 1; File.Exists(archiveFilename); n++)
                archiveFilename = Path.Combine(LogArchiveFolder, string.Format("{0}_{1}_{2}.log", filename, date, n));

            // The stream must be closed before the file can be moved.
            fileStream.Close();
            var moved = false;
            try
            {
                if (!Directory.Exists(LogArchiveFolder))
                {
                    Directory.CreateDirectory(LogArchiveFolder);
                }

                File.Delete(archiveFilename);
                File.Move(LogFilename, archiveFilename);
                moved = true;

                // Pruning runs on a pool thread, so rotation returns before old archives are
                // removed.
                Task.Factory.StartNew(() => TidyArchiveFolder(archivedEvent));
            }
            catch (Exception ex)
            {
                LogLogError("Failed to rotate log file to {0} with errors: {1}", archiveFilename, ex.Message);
            }
            // Runs even if the move failed; the log that was not moved is then appended to.
            PrepareLogStream(!moved);
        }

        private void TidyArchiveFolder(EventWaitHandle archivedEvent)
        {
            try
            {
                lock (archiveLockObj)
                {
                    var info = new DirectoryInfo(LogArchiveFolder);
                    IList<FileInfo> archives = info.GetFileSystemInfos("*.*").OfType<FileInfo>()
                        .OrderBy(f => f.LastWriteTimeUtc).ToList();

                    var archivesSize = archives.Sum(f => f.Length);
                    // Deletes the oldest files first until the archives total at most 16 times the
                    // file limit, e.g. a 10 MB limit keeps up to 160 MB. A file that cannot be
                    // deleted is still dropped from the count.
                    while (archivesSize > MaxLogSizeInBytes * 16 && archives.Count > 0)
                    {
                        var fileName = archives[0].FullName;
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch (Exception ex)
                        {
                            LogLogError("Fail to delete old log file {0} with errors: {1}", fileName, ex.Message);
                        }
                        archives.RemoveAt(0);
                        archivesSize = archives.Sum(f => f.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                LogLogError("Exception in tidying up '{0}' with errors: {1}", LogArchiveFolder, ex.Message);
            }
            // Set can fail if RotateNow has already timed out and disposed the event, hence the
            // empty catch.
            if (archivedEvent == null) return;
            try
            {
                archivedEvent.Set();
            }
            catch { }
        }

        #region IDisposable implementation

        #region Properties

        /// <summary>
        /// AutoFlush - true if each written message should be automatically fushed to file, false otherwise.
        /// </summary>
        public bool AutoFlush { get; private set; }

        /// <summary>
        /// MaxLogSizeInBytes - the maximum size of a log file before issuing log rotation.
        /// </summary>
        public long MaxLogSizeInBytes { get; private set; }

        /// <summary>
        /// True if the resources managed by this instance have been disposed, False otherwise.
        /// </summary>
        public bool IsDisposed { get; private set; }

        public string LogFilename { get; private set; }

        public string LogArchiveFolder { get; private set; }

        #endregion // Properties

        /// <summary>
        /// Dispose - standard .Net IDisposable implementation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing">Should actual resource disposal happen.</param>
        private void Dispose(bool disposing)
        {
            // Marks the logger disposed first, so Log stops writing. The finalizer path closes the
            // stream as well.
            IsDisposed = true;
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
        }

        #endregion // IDisposable implementation
    }
}
