using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// Log of the updater: lines go to the trace listeners and, once Helper.InitializeLogging has
    /// set LogFilePath, are appended to that file.
    /// </summary>
    public static class Logger
    {
        private static readonly object sync = new object();

        public static string LogFilePath { get; set; }

        public static void Log(string format, params object[] args)
        {
            Write("Info", null, format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("Error", null, format, args);
        }

        public static void LogError(Exception exception, string format, params object[] args)
        {
            Write("Error", exception, format, args);
        }

        private static void Write(string level, Exception exception, string format, params object[] args)
        {
            // Without arguments the text is taken as it is, so braces in it do not throw.
            string message = (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            if (exception != null)
                message += Environment.NewLine + exception;

            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            Trace.WriteLine(line);

            lock (sync)
            {
                if (String.IsNullOrEmpty(LogFilePath))
                    return;
                try
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // A log file that cannot be written never stops the update.
                }
            }
        }
    }
}
