/*
 * Logging contract with error, normal and verbose levels, each taking a format string and
 * arguments; IncludeVerbose is a settable flag and SourceName is read-only.
 */
using System;

namespace ElteLix.AssetManagement.Library.Logging
{
    public interface ILogger
    {
        void LogError(string messageFormat, params object[] args);
        void LogError(Exception exception, string messageFormat, params object[] args);
        void Log(string messageFormat, params object[] args);
        void LogVerbose(string messageFormat, params object[] args);
        bool IncludeVerbose { get; set; }
        string SourceName { get; }
    }
}
