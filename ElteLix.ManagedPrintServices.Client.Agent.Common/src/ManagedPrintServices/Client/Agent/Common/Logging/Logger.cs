using System;
using System.Collections.Generic;
using System.Linq;
using ElteLix.PrintAgent.Logging;
using AssetManagementLogger = ElteLix.AssetManagement.Library.Logging.Logger;
using PrintAgentLogger = ElteLix.PrintAgent.Logging.Logger;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Logging
{
    /// <summary>
    /// Logging of the agent programs, on the print agent's logging (<c>ElteLix.PrintAgent.Logging</c>):
    /// the Initialize* calls set up its loggers (file, trace, console) the way each program needs.
    /// </summary>
    public static class Logger
    {
        private const long BytesPerKilobyte = 1024L;
        private const long BytesPerMegabyte = 1024L * 1024L;
        private static readonly object lockObj = new object();

        public static string SourceName => PrintAgentLogger.SourceName;

        public static bool IncludeVerbose
        {
            get => PrintAgentLogger.IncludeVerbose;
            set => PrintAgentLogger.IncludeVerbose = value;
        }

        /// <summary>
        /// File and/or trace logging as the agent configuration's Logging section says, into the
        /// product's diagnostics folder (or a writeable fallback).
        /// </summary>
        public static void InitializeDefaultLogging(string sourceName)
        {
            var configuration = AgentConfiguration.AgentConfiguration.Instance;
            var logging = configuration.Logging;
            var loggers = new List<ILogger>();
            if (logging.UseFileLog)
            {
                loggers.Add(new FileLogger(sourceName, configuration.Product.ChooseWriteableDiagnosticsPath(), logging.IncludeVerbose, logging.MaxLogFileSizeInMb * BytesPerMegabyte));
            }

            if (logging.UseTraceLog)
            {
                loggers.Add(new TraceLogger(sourceName, logging.IncludeVerbose));
            }

            Initialize(sourceName, loggers, logging.IncludeVerbose);
        }

        /// <summary>
        /// <see cref="InitializeDefaultLogging"/>, and the asset-management library logs into the same loggers.
        /// </summary>
        public static void InitializeDefaultLoggingWithAssetManagement(string sourceName)
        {
            InitializeDefaultLogging(sourceName);
            AssetManagementLogger.SetLogger(new AssetManagementForwarder());
        }

        /// <summary>
        /// Logging of the updater: a verbose file log in <paramref name="logFolder"/> of at most
        /// <paramref name="maxLogSizeInKb"/> KB a file, plus the trace (system) log and the console when asked.
        /// </summary>
        public static void InitializeUpdaterLogging(string sourceName, string logFolder, bool useSyslog, bool useConsole, int maxLogSizeInKb)
        {
            var loggers = new List<ILogger> { new FileLogger(sourceName, logFolder, true, maxLogSizeInKb * BytesPerKilobyte) };
            if (useSyslog)
            {
                loggers.Add(new TraceLogger(sourceName, true));
            }

            if (useConsole)
            {
                loggers.Add(new ConsoleLogger(sourceName));
            }

            Initialize(sourceName, loggers, true);
        }

        public static ILogger[] GetLoggers() => PrintAgentLogger.GetLoggers();

        public static void Log(string messageFormat, params object[] args) => PrintAgentLogger.Log(messageFormat, args);

        public static void LogVerbose(string messageFormat, params object[] args) => PrintAgentLogger.LogVerbose(messageFormat, args);

        public static void LogError(string messageFormat, params object[] args) => PrintAgentLogger.LogError(messageFormat, args);

        public static void LogError(Exception exception, string messageFormat = null, params object[] args) => PrintAgentLogger.LogError(exception, messageFormat, args);

        private static void Initialize(string sourceName, List<ILogger> loggers, bool includeVerbose)
        {
            lock (lockObj)
            {
                var previous = PrintAgentLogger.GetLoggers();

                // The first logger replaces the current ones; a program that logs nowhere keeps a
                // silent trace logger only to carry its source name.
                var first = loggers.FirstOrDefault() ?? new TraceLogger(sourceName, false);
                PrintAgentLogger.InitializeDefaultLogging(first);
                loggers.Skip(1).ToList().ForEach(PrintAgentLogger.AddLogger);
                if (loggers.Count == 0)
                {
                    PrintAgentLogger.RemoveLogger(first);
                }

                PrintAgentLogger.IncludeVerbose = includeVerbose;
                previous.OfType<IDisposable>().ToList().ForEach(logger => logger.Dispose());
            }
        }

        /// <summary>
        /// Hands the asset-management library's messages to these loggers.
        /// </summary>
        private sealed class AssetManagementForwarder : AssetManagement.Library.Logging.ILogger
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

        /// <summary>
        /// Writes the updater's log lines to the console.
        /// </summary>
        private sealed class ConsoleLogger : FormattedLogger
        {
            public ConsoleLogger(string sourceName)
            {
                this.SourceName = sourceName;
                this.IncludeVerbose = true;
            }

            protected override void Log(MessageType messageType, string message) => Console.WriteLine(message);
        }
    }
}
