using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElteLix.AssetManagement.Library.Logging;
using AssetManagementLogger = ElteLix.AssetManagement.Library.Logging.Logger;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Logging
{
    /// <summary>
    /// Logging of the agent programs: every message goes to each logger set up by one of the
    /// Initialize* calls (file, trace, console), using the asset-management logger types.
    /// </summary>
    public static class Logger
    {
        private const long BytesPerMegabyte = 1024L * 1024L;
        private static readonly object lockObj = new object();
        private static List<ILogger> loggers = new List<ILogger>();
        private static bool includeVerbose;

        public static string SourceName { get; private set; }

        public static bool IncludeVerbose
        {
            get => includeVerbose;
            set
            {
                lock (lockObj)
                {
                    includeVerbose = value;
                    loggers.ForEach(logger => logger.IncludeVerbose = value);
                }
            }
        }

        /// <summary>
        /// File and/or trace logging as the agent configuration's Logging section says, into the
        /// product's diagnostics folder (or a writeable fallback).
        /// </summary>
        public static void InitializeDefaultLogging(string sourceName)
        {
            var configuration = AgentConfiguration.AgentConfiguration.Instance;
            var logging = configuration.Logging;
            var newLoggers = new List<ILogger>();
            if (logging.UseFileLog)
            {
                newLoggers.Add(new FileLogger(sourceName, configuration.Product.ChooseWriteableDiagnosticsPath(), logging.MaxLogFileSizeInMb * BytesPerMegabyte, FileLogger.DefaultArchiveCount));
            }

            if (logging.UseTraceLog)
            {
                newLoggers.Add(new TraceLogger(sourceName));
            }

            Initialize(sourceName, newLoggers, logging.IncludeVerbose);
        }

        /// <summary>
        /// <see cref="InitializeDefaultLogging"/>, and the asset-management library logs into the same loggers.
        /// </summary>
        public static void InitializeDefaultLoggingWithAssetManagement(string sourceName)
        {
            InitializeDefaultLogging(sourceName);
            AssetManagementLogger.SetLogger(new ForwardingLogger());
        }

        /// <summary>
        /// Logging of the updater: a file in <paramref name="logFolder"/> keeping <paramref name="archiveCount"/>
        /// archived files, plus the trace (system) log and the console when asked.
        /// </summary>
        public static void InitializeUpdaterLogging(string sourceName, string logFolder, bool useSyslog, bool useConsole, int archiveCount)
        {
            var newLoggers = new List<ILogger> { new FileLogger(sourceName, logFolder, 32 * BytesPerMegabyte, archiveCount) };
            if (useSyslog)
            {
                newLoggers.Add(new TraceLogger(sourceName));
            }

            if (useConsole)
            {
                newLoggers.Add(new ConsoleLogger(sourceName, true));
            }

            Initialize(sourceName, newLoggers, true);
        }

        public static ILogger[] GetLoggers()
        {
            lock (lockObj)
            {
                return loggers.ToArray();
            }
        }

        public static void Log(string messageFormat, params object[] args)
        {
            foreach (var logger in GetLoggers())
            {
                logger.Log(messageFormat, args);
            }
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            foreach (var logger in GetLoggers())
            {
                logger.LogVerbose(messageFormat, args);
            }
        }

        public static void LogError(string messageFormat, params object[] args)
        {
            foreach (var logger in GetLoggers())
            {
                logger.LogError(messageFormat, args);
            }
        }

        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            foreach (var logger in GetLoggers())
            {
                logger.LogError(exception, messageFormat ?? string.Empty, args);
            }
        }

        private static void Initialize(string sourceName, List<ILogger> newLoggers, bool verbose)
        {
            lock (lockObj)
            {
                loggers.OfType<IDisposable>().ToList().ForEach(logger => logger.Dispose());
                SourceName = sourceName;
                loggers = newLoggers;
                includeVerbose = verbose;
                loggers.ForEach(logger => logger.IncludeVerbose = verbose);
            }
        }

        /// <summary>
        /// Hands the asset-management library's messages to these loggers.
        /// </summary>
        private sealed class ForwardingLogger : ILogger
        {
            public bool IncludeVerbose
            {
                get => Logger.IncludeVerbose;
                set => Logger.IncludeVerbose = value;
            }

            public string SourceName => Logger.SourceName;

            public void Log(string messageFormat, params object[] args) => Logger.Log(messageFormat, args);

            public void LogVerbose(string messageFormat, params object[] args) => Logger.LogVerbose(messageFormat, args);

            public void LogError(string messageFormat, params object[] args) => Logger.LogError(messageFormat, args);

            public void LogError(Exception exception, string messageFormat, params object[] args) => Logger.LogError(exception, messageFormat, args);
        }
    }
}
