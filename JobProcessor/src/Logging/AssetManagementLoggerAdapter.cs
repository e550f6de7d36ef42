/*
 * Lets code that expects the AssetManagement library's ILogger write through this program's static
 * Logger. Each method passes its format string and arguments straight on, with no filtering or
 * formatting of its own, so output goes wherever Logger sends it.
 */
using JetBrains.Annotations;
using System;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.PrintAgent.Logging
{
    /// <summary>
    /// Makes it possible to use our logging context from within the AssetManagement DLL.
    /// </summary>
    internal sealed class AssetManagementLoggerAdapter : ElteLix.AssetManagement.Library.Logging.ILogger
    {
        public void LogVerbose([NotNull, LocalizationRequired(false)] string messageFormat, [UsedImplicitly, CanBeNull] [ItemNotNull]params object[] args)
        {
            Logger.LogVerbose(messageFormat, args);
        }

        public void Log([NotNull, LocalizationRequired(false)] string messageFormat, [UsedImplicitly, CanBeNull] [ItemNotNull]params object[] args)
        {
            Logger.Log(messageFormat, args);
        }

        public void LogError(Exception exception, [NotNull, LocalizationRequired(false)] string messageFormat, [UsedImplicitly, CanBeNull] [ItemNotNull]params object[] args)
        {
            Logger.LogError(exception, messageFormat, args);
        }

        public void LogError([NotNull, LocalizationRequired(false)] string messageFormat, [UsedImplicitly, CanBeNull] [ItemNotNull]params object[] args)
        {
            Logger.LogError(messageFormat, args);
        }

        /// <summary>
        /// Reads and writes the static Logger's own setting, so setting it here changes verbose
        /// output for every caller of Logger, not just for this adapter.
        /// </summary>
        public bool IncludeVerbose { get { return Logger.IncludeVerbose; } set { Logger.IncludeVerbose = value; } }
        public string SourceName { get { return Logger.SourceName; } }
    }
}
