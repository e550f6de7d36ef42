/*
 * A thin static wrapper that routes the agent's logging to the ElectronLibraryWindows logger.
 * InitializeLogging sets the global trace level for the running executable to Trace, so verbose
 * messages are kept. It also points the log file at the common application data folder, under the
 * company, product and given diagnostic subfolders, and names the file after the executable plus
 * ".log". The other methods map error, information and verbose messages onto the library's
 * matching levels.
 */
using System;
using System.IO;
using ElectronLibraryWindows;

namespace ElteLix.SecurePullPrint.Core
{
    internal static class Logger
    {
        public static void InitializeLogging(string sourceName, string diagnosticFolder)
        {
            // sourceName must not be null, although the setup below is keyed by the executable
            // name.
            if (sourceName == null)
            {
                throw new ArgumentNullException(nameof(sourceName));
            }

            string executableName = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly()?.Location);
            ElectronLibraryWindows.Logging.Settings.SetGlobalTraceLevel(executableName, ElectronLibraryWindows.Logging.TraceLevel.Trace);

            string projectDiagLogFolder = Path.Combine(ElteLix.AssetManagement.CommonApplicationData.Directory, ElectronLibraryWindows.ApplicationInstallLocation.ApplicationCompanyFolder,
                ElectronLibraryWindows.ApplicationInstallLocation.ApplicationProductFolder, diagnosticFolder, executableName + ".log");
            ElectronLibraryWindows.Logging.Settings.LogFile = projectDiagLogFolder;
        }

        public static void LogError(string messageFormat, params object[] args)
        {
            ElectronLibraryWindows.Logging.Logger.LogError(messageFormat, args);
        }

        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            // A null format gives an empty message; the exception text is appended after a single
            // space.
            string message = messageFormat is null ? string.Empty : string.Format(messageFormat, args);
            ElectronLibraryWindows.Logging.Logger.LogError("{0} {1}", message, exception);
        }

        public static void Log(string messageFormat, params object[] args)
        {
            ElectronLibraryWindows.Logging.Logger.LogInformation(messageFormat, args);
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            // Writes at trace level, which InitializeLogging enables.
            ElectronLibraryWindows.Logging.Logger.LogTrace(messageFormat, args);
        }
    }
}
