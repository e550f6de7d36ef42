/*
 * Defines a log target; the static Logger forwards every log call to each registered target and
 * pushes its IncludeVerbose setting to the targets registered at that moment.
 */
using System;

namespace ElteLix.PrintAgent.Logging
{
    /// <summary>
    /// A log target of the static Logger (TraceLogger, FileLogger).
    /// </summary>
    public interface ILogger
    {
        void LogError(string messageFormat, params object[] args);

        void LogError(Exception exception, string messageFormat, params object[] args);

        void LogWarning(string messageFormat, params object[] args);

        void Log(string messageFormat, params object[] args);

        void LogVerbose(string messageFormat, params object[] args);

        bool IncludeVerbose { get; set; }

        /// <summary>
        /// Copied into Logger.SourceName when a single logger is installed, where any non-null
        /// value marks logging as initialized.
        /// </summary>
        string SourceName { get; }
    }
}
