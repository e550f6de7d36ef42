using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Logging
{
    /// <summary>
    /// The agent programs' file log: the print agent's <see cref="PrintAgent.Logging.FileLogger"/>
    /// (<c>&lt;folder&gt;\&lt;source&gt;.log</c>, archived into <c>&lt;source&gt;LogArchive</c> when it
    /// passes its size or on <see cref="RotateNow"/>), as the logger the log transfer looks for.
    /// </summary>
    public sealed class FileLogger : ILogger, IDisposable
    {
        private readonly PrintAgent.Logging.FileLogger fileLogger;

        public FileLogger(string sourceName, string logFolder, bool includeVerbose, long maxFileSizeInBytes)
        {
            this.fileLogger = new PrintAgent.Logging.FileLogger(sourceName, logFolder, includeVerbose, true, maxFileSizeInBytes);
        }

        public string LogFilename => this.fileLogger.LogFilename;

        public string LogArchiveFolder => this.fileLogger.LogArchiveFolder;

        public bool IncludeVerbose
        {
            get => this.fileLogger.IncludeVerbose;
            set => this.fileLogger.IncludeVerbose = value;
        }

        public string SourceName => this.fileLogger.SourceName;

        /// <summary>
        /// The newest archived log files, newest first.
        /// </summary>
        public IEnumerable<string> GetArchivedFiles(int maxCount) => this.fileLogger.GetArchivedFiles(maxCount);

        /// <summary>
        /// Archives the current log file now, so the next line starts a new file.
        /// </summary>
        public void RotateNow() => this.fileLogger.RotateNow();

        /// <summary>
        /// The newest files of a folder matching a pattern, newest first; none when the folder is missing.
        /// </summary>
        public static IEnumerable<string> GetLatestFiles(string folder, string searchPattern, int maxCount)
        {
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).GetFiles(searchPattern).OrderByDescending(file => file.LastWriteTimeUtc).Take(maxCount).Select(file => file.FullName).ToList()
                : new List<string>();
        }

        public void LogError(string messageFormat, params object[] args) => this.fileLogger.LogError(messageFormat, args);

        public void LogError(Exception exception, string messageFormat, params object[] args) => this.fileLogger.LogError(exception, messageFormat, args);

        public void LogWarning(string messageFormat, params object[] args) => this.fileLogger.LogWarning(messageFormat, args);

        public void Log(string messageFormat, params object[] args) => this.fileLogger.Log(messageFormat, args);

        public void LogVerbose(string messageFormat, params object[] args) => this.fileLogger.LogVerbose(messageFormat, args);

        public void Dispose() => this.fileLogger.Dispose();
    }
}
