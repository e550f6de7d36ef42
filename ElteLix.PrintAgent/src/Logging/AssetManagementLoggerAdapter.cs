/*
 * Adapts the asset management library's ILogger interface onto the static ElteLix.Library.Log
 * reporter, forwarding each level's call and sharing its verbose switch.
 */
using System;

namespace ElteLix.PrintAgent.Logging
{
    internal sealed class AssetManagementLoggerAdapter : ElteLix.AssetManagement.Library.Logging.ILogger
    {
        public AssetManagementLoggerAdapter()
        {
        }

        public void LogVerbose(string messageFormat, params object[] args)
        {
            // An explicit null argument array is swapped for an empty one before forwarding; every
            // forwarding method does the same.
            ElteLix.Library.Log.ReportVerbose(messageFormat, args ?? new object[0]);
        }

        public void Log(string messageFormat, params object[] args)
        {
            ElteLix.Library.Log.ReportInfo(messageFormat, args ?? new object[0]);
        }

        public void LogError(Exception exception, string messageFormat, params object[] args)
        {
            ElteLix.Library.Log.ReportException(exception, messageFormat, args ?? new object[0]);
        }

        public void LogError(string messageFormat, params object[] args)
        {
            ElteLix.Library.Log.ReportError(messageFormat, args ?? new object[0]);
        }

        public bool IncludeVerbose
        {
            get { return ElteLix.Library.Log.IncludeVerbose; }
            // Writes the shared Log setting rather than adapter state, so it also affects other
            // callers of Log.
            set { ElteLix.Library.Log.IncludeVerbose = value; }
        }

        public string SourceName
        {
            get { return LogSource.KPrintAgent; }
        }
    }
}
