using System;
using System.IO;
using System.Linq;

using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Utility to help initialize log file
    /// </summary>
    public static class LoggingHelper
    {
        /// <summary>
        /// Setup logging
        /// </summary>
        /// <param name="sourceName">file name</param>
        /// <returns>Shutdown object needing Dispose() on exit to flush logs</returns>
        public static IDisposable InitLogging(string sourceName)
        {
            // Logs go under AppData/Logs in the install folder.
            string logFolder = Path.Combine(KeyValueStorage.ApplicationDataPath, "Logs");
            Logger.InitializeDefaultLogging(sourceName, logFolder);

            // Only the first FileLogger is kept as the global one; it is null if default logging
            // created none.
            var globalLogger = Logger.GetLoggers().OfType<FileLogger>().FirstOrDefault();
            GlobalLogger = globalLogger;
            return globalLogger; //// Return an object needing .Dispose() for the caller to flush and close log file
        }

        /// <summary>
        /// Calls are removed entirely from non-DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugAddConsoleLogger()
        {
            Logger.AddLogger(new ConsoleLogger());
        }

        /// <summary>
        /// Shut-down logging
        /// </summary>
        public static void ShutdownLogging()
        {
            var logger = GlobalLogger;
            if (logger != null)
            {
                // Removed from the logger list before disposal, so no message is written to a
                // closed file.
                Logger.RemoveLogger(logger);
                (logger as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// The global FileLogger created by InitLogging
        /// </summary>
        public static ILogger GlobalLogger { get; private set; }


        private class ConsoleLogger : FormattedLogger
        {
            protected override void Log(MessageType messageType, string message)
            {
                Console.WriteLine(message);
            }
        }
    }
}
