using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// A destination for log lines; Logger hands each line to every one added.
    /// </summary>
    public interface ILogger
    {
        void Write(string level, string message);
    }

    /// <summary>
    /// Process-wide log of the secure pull print service. Messages are formatted only when
    /// arguments are given, so a message holding braces is written as it is.
    /// </summary>
    public static class Logger
    {
        private static readonly object lockObj = new object();
        private static List<ILogger> loggers = new List<ILogger>();

        /// <summary>
        /// The name given to InitializeDefaultLogging; the file is named after it.
        /// </summary>
        public static string SourceName { get; private set; } = "SecurePrintService";

        public static bool VerboseEnabled { get; set; } = true;

        /// <summary>
        /// Logs to &lt;folder&gt;\&lt;sourceName&gt;.log from now on, replacing the default
        /// destinations.
        /// </summary>
        public static void InitializeDefaultLogging(string sourceName, string folder)
        {
            if (sourceName == null) throw new ArgumentNullException(nameof(sourceName));

            SourceName = sourceName;
            lock (lockObj)
            {
                loggers = new List<ILogger> { new FileLogger(Path.Combine(folder, sourceName + ".log")) };
            }
        }

        public static void AddLogger(ILogger logger)
        {
            lock (lockObj)
            {
                loggers = loggers.Concat(new[] { logger }).ToList();
            }
        }

        public static void Log(string messageFormat, params object[] args)
        {
            Write("INFO", messageFormat, args);
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            if (VerboseEnabled)
            {
                Write("VERBOSE", messageFormat, args);
            }
        }

        public static void LogError(string messageFormat, params object[] args)
        {
            Write("ERROR", messageFormat, args);
        }

        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            var message = messageFormat == null ? string.Empty : Format(messageFormat, args);
            Write("ERROR", message + " " + exception, null);
        }

        private static string Format(string messageFormat, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return messageFormat;
            }

            try
            {
                return string.Format(messageFormat, args);
            }
            catch (FormatException)
            {
                return messageFormat + " " + string.Join(", ", args);
            }
        }

        private static void Write(string level, string messageFormat, object[] args)
        {
            var message = Format(messageFormat ?? string.Empty, args);
            foreach (var logger in loggers)
            {
                try
                {
                    logger.Write(level, message);
                }
                catch
                {
                    // A failing destination must not break the caller.
                }
            }
        }

        private sealed class FileLogger : ILogger
        {
            private readonly string path;

            public FileLogger(string path)
            {
                this.path = path;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            public void Write(string level, string message)
            {
                lock (this)
                {
                    File.AppendAllText(this.path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
        }
    }

    /// <summary>
    /// Writes log lines to the console, prefixed with the source name (used when the daemon runs on
    /// a terminal).
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        private readonly string sourceName;

        public ConsoleLogger(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {this.sourceName} [{level}] {message}");
        }
    }
}
