using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Logging
{
    /// <summary>
    /// Writes log lines to <c>&lt;folder&gt;\&lt;source&gt;.log</c>. When the file passes its size
    /// limit (or on <see cref="RotateNow"/>) it is moved into <c>&lt;source&gt;LogArchive</c>, where the
    /// newest archives are kept.
    /// </summary>
    public sealed class FileLogger : FormattedLogger, IDisposable
    {
        public const int DefaultArchiveCount = 10;

        private readonly object lockObj = new object();
        private readonly long maxFileSizeInBytes;
        private readonly int archiveCount;

        public FileLogger(string sourceName, string logFolder, long maxFileSizeInBytes, int archiveCount)
        {
            this.SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
            this.maxFileSizeInBytes = maxFileSizeInBytes;
            this.archiveCount = Math.Max(1, archiveCount);
            this.LogFilename = Path.Combine(logFolder, sourceName + ".log");
            this.LogArchiveFolder = Path.Combine(logFolder, sourceName + "LogArchive");
            Directory.CreateDirectory(logFolder);
        }

        public string LogFilename { get; }

        public string LogArchiveFolder { get; }

        /// <summary>
        /// The newest archived log files, newest first.
        /// </summary>
        public IEnumerable<string> GetArchivedFiles(int maxCount)
        {
            lock (this.lockObj)
            {
                return GetLatestFiles(this.LogArchiveFolder, Path.GetFileNameWithoutExtension(this.LogFilename) + "*.*", maxCount).ToList();
            }
        }

        /// <summary>
        /// Archives the current log file now, so the next line starts a new file.
        /// </summary>
        public void RotateNow()
        {
            lock (this.lockObj)
            {
                this.Rotate();
            }
        }

        /// <summary>
        /// The newest files of a folder matching a pattern, newest first; none when the folder is missing.
        /// </summary>
        public static IEnumerable<string> GetLatestFiles(string folder, string searchPattern, int maxCount)
        {
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }

            return new DirectoryInfo(folder).GetFiles(searchPattern)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.Ordinal)
                .Take(maxCount)
                .Select(file => file.FullName)
                .ToList();
        }

        public void Dispose()
        {
        }

        protected override void Log(MessageType messageType, string message)
        {
            if (messageType == MessageType.Verbose && !this.IncludeVerbose)
            {
                return;
            }

            lock (this.lockObj)
            {
                try
                {
                    File.AppendAllText(this.LogFilename, message + Environment.NewLine, Encoding.UTF8);
                    if (new FileInfo(this.LogFilename).Length > this.maxFileSizeInBytes)
                    {
                        this.Rotate();
                    }
                }
                catch (IOException)
                {
                    // A log line that cannot be written is dropped; logging must not fail the caller.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private void Rotate()
        {
            if (!File.Exists(this.LogFilename))
            {
                return;
            }

            Directory.CreateDirectory(this.LogArchiveFolder);
            string archiveBase = string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd_HHmmss_fff}", Path.GetFileNameWithoutExtension(this.LogFilename), DateTime.Now);
            string archive = Path.Combine(this.LogArchiveFolder, archiveBase + ".log");
            for (int n = 1; File.Exists(archive); n++)
            {
                archive = Path.Combine(this.LogArchiveFolder, string.Format(CultureInfo.InvariantCulture, "{0}_{1}.log", archiveBase, n));
            }

            File.Move(this.LogFilename, archive);

            foreach (string old in GetLatestFiles(this.LogArchiveFolder, Path.GetFileNameWithoutExtension(this.LogFilename) + "*.*", int.MaxValue).Skip(this.archiveCount))
            {
                File.Delete(old);
            }
        }
    }
}
