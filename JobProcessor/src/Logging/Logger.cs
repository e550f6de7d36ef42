/*
 * Sends each log call to every ILogger in a list that holds one TraceLogger until logging is
 * initialized. The list itself is only replaced: initialization, AddLogger and RemoveLogger build
 * a new list under a lock, so a log call already looping keeps its own snapshot. The two-argument
 * InitializeDefaultLogging may run only once, with a non-null SourceName marking that it has run.
 * TraceLogger writes formatted messages to System.Diagnostics.Trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ElteLix.PrintAgent.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Default before initialization, so messages logged early still reach Trace.
        /// </summary>
        private static List<ILogger> loggers = new List<ILogger>() { new TraceLogger("noname") };
        private static bool includeVerbose;
        private static object lockObj = new object();

        private static void ThrowOnReinitialization()
        {
            // SourceName stays null until an InitializeDefaultLogging call, so it also serves as
            // the initialized flag.
            if (SourceName != null)
            {
                throw new InvalidOperationException("Logging cannot be re-initialized");
            }
        }


        /// <summary>
        /// Makes the given logger the only one, with no reinitialization check, and sets
        /// SourceName, so a later call to the two-argument overload throws.
        /// </summary>
        public static void InitializeDefaultLogging(ILogger logger)
        {
            lock (lockObj)
            {
                SourceName = logger.SourceName;
                loggers = new List<ILogger>() { logger };
            }
        }


        public static void InitializeDefaultLogging(string sourceName, string logFolderPath)
        {
            lock (lockObj)
            {
                ThrowOnReinitialization();

                try
                {
                    loggers = new List<ILogger>() { new TraceLogger(sourceName, true), new FileLogger(sourceName, logFolderPath, false, true, 33554432L) } ;
                }
                catch (Exception)
                {
                    // If the file logger cannot be created, logging falls back to Trace alone
                    // rather than failing.
                    loggers = new List<ILogger>() { new TraceLogger(sourceName, true) };
                }

                // A null name is stored as empty, so ThrowOnReinitialization still sees logging as
                // initialized.
                SourceName = sourceName ?? "";
            }
        }
   

        public static void AddLogger(ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            // Copy-on-write under the lock, so concurrent changes to the list are serialized.
            lock (lockObj)
            {
                loggers = new List<ILogger>(loggers) { logger };
            }
        }

        public static void RemoveLogger(ILogger logger)
        {
            lock (lockObj)
            {
                // Drops every entry that is the same instance as the given logger; an absent
                // logger still yields a fresh copy of the list.
                loggers = loggers.Where(x => x != logger).ToList();
            }
        }
        
        public static void LogError(string messageFormat, params object[] args)
        {
            // Reads the field once without locking; because the list is copied on write, the list
            // being iterated is never changed underneath.
            foreach (ILogger logger in loggers)
            {
                logger.LogError(messageFormat, args);
            }
        }

        /// <summary>
        /// messageFormat defaults to null, so an exception can be logged on its own.
        /// </summary>
        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            foreach (ILogger logger in loggers)
            {
                logger.LogError(exception, messageFormat, args);
            }
        }

        public static void LogWarning(string messageFormat, params object[] args)
        {
            foreach (ILogger logger in loggers)
            {
                logger.LogWarning(messageFormat, args);
            }
        }

        public static void Log(string messageFormat, params object[] args)
        {
            foreach (ILogger logger in loggers)
            {
                logger.Log(messageFormat, args);
            }
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            foreach (ILogger logger in loggers)
            {
                logger.LogVerbose(messageFormat, args);
            }
        }

        public static bool IncludeVerbose
        {
            get { return includeVerbose; }
            // Applies the flag to every current logger; a logger added later keeps its own
            // setting.
            set
            {
                includeVerbose = value;
                lock (lockObj)
                {
                    loggers.ForEach(logger => logger.IncludeVerbose = includeVerbose);
                }
            }
        }

        public static ILogger[] GetLoggers()
        {
            lock (lockObj) 
            {
                // Returns a copy, so callers cannot change the shared list.
                return loggers.ToArray();
            }
        }

        /// <summary>
        /// Null until initialization, and set only inside the lock.
        /// </summary>
        public static string SourceName { get; private set; }
    }

    /// <summary>
    /// Writes each formatted message to Trace.WriteLine whatever its message type; the one-argument
    /// constructor leaves verbose output off.
    /// </summary>
    public sealed class TraceLogger : FormattedLogger
    {
        public TraceLogger(string sourceName)
        {
            this.SourceName = sourceName;
            this.IncludeVerbose = false;
        }

        public TraceLogger(string sourceName, bool includeVerbose)
        {
            this.SourceName = sourceName;
            this.IncludeVerbose = includeVerbose;
        }

        protected override void Log(MessageType messageType, string message)
        {
            Trace.WriteLine(message);
        }
    }
}
