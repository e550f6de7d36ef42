/*
 * Launches AgentUpdaterEngine.exe from this executable's own folder and returns the engine's exit
 * code as its own. InitializeLogging runs first because it sets the log file path that LogError
 * writes to. Two checks come before the engine starts: the registry must report .NET Framework
 * 4.7.2 or later, and UpdaterShared must accept the engine's signature. If either check fails, the
 * error goes to trace output, the log file and the event log, and the program returns -1.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    internal class Program
    {
        /// <summary>
        /// Stays null until InitializeLogging runs, so no logging may happen before that call.
        /// </summary>
        private static string logFilePath;

        private const string ApplicationDataPath = "ApplicationDataPath";
        private const string DiagnosticsFolder = "Diagnostics";
        private const string AgentUpdaterLogFile = "AgentUpdater-{0}.log";

        private static int Main(string[] args)
        {
            InitializeLogging();

            if (!CheckNetFrameworkPrerequisite())
            {
                LogError("This update cannot run on this version of the Microsoft .NET Framework. Version 4.7.2 or higher is required.");
                return -1;
            }

            const string engineBinary = "AgentUpdaterEngine.exe";
            var enginePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), engineBinary);
            // The engine is checked before it is started, so a replaced binary in the folder is
            // never run.
            if (!UpdaterShared.IsAssemblyTrusted(enginePath))
            {
                LogError("Cannot run updater '{0}' as the file cannot be trusted.", enginePath);
                return -1;
            }

            // Arguments are quoted where needed and joined with single spaces, so an argument that
            // itself holds spaces reaches the engine whole.
            var process = Process.Start(enginePath, string.Join(" ", Array.ConvertAll(args, QuoteArgument)));
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Uses the Windows command-line escaping rules. Backslashes are doubled only where they
        /// precede a quote or the closing quote. For example, a"b\ becomes "a\"b\\".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            // An empty argument fails the length test and becomes "", so it still reaches the
            // engine as one argument.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // A run of n backslashes before a quote becomes 2n+1 backslashes, and the extra
                // one escapes the quote. Before any other character the backslashes stay literal.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so that they cannot escape the closing quote.
            builder.Append('\\', backslashes * 2).Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Checks for .NET framework prerequisite.
        /// </summary>
        private static bool CheckNetFrameworkPrerequisite()
        {
            // Release472 is the lowest Release value accepted.
            return GetNetFramework4VersionFromRegistry() >= Release472;
        }

        /// <summary>
        /// Gets the .NET framework 4 version from registry.
        /// </summary>
        private static int GetNetFramework4VersionFromRegistry()
        {
            // Reads the 32-bit registry view. If the key or its Release value is missing, 0 is
            // returned and the prerequisite fails.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(NetFramework4RegistryKey))
            {
                if (baseKey?.GetValue("Release") != null)
                {
                    return (int) baseKey.GetValue("Release");
                }
                else
                {
                    // This code should never execute. A non-null release key should mean
                    // that the framework version is at least equal to the version it indicates
                    return 0;
                }
            }
        }

        // https://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx
        private const string NetFramework4RegistryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
        private const int Release472 = 461808;

        private static void InitializeLogging()
        {
            var productRegistryPath = "SOFTWARE\\" + BrandingHelper.CompanyFolderName + "\\" + BrandingHelper.ProductFolderName;

            string logPath;

            using (var productKey = Registry.LocalMachine.OpenSubKey(productRegistryPath))
            {
                var dataPath = productKey != null ? (string) productKey.GetValue(ApplicationDataPath, null) : null;
                // If the product key or ApplicationDataPath is missing or empty, the temp folder
                // is used. Otherwise logs go in a Diagnostics subfolder of the data path.
                logPath = string.IsNullOrEmpty(dataPath) ? Path.GetTempPath() : Path.Combine(dataPath, DiagnosticsFolder);
            }

            string logFileName = string.Format(AgentUpdaterLogFile, UpdaterShared.UpdaterVersion);

            logFilePath = Path.Combine(logPath, logFileName);
        }

        private static void LogError(string messageFormat, params object[] args)
        {
            // Arguments are formatted with the invariant culture, so the logged text does not
            // change with the machine's locale.
            var message = string.Format(CultureInfo.InvariantCulture, messageFormat, args);
            Trace.WriteLine(message);
            File.AppendAllLines(logFilePath, new [] { message } );
            UpdaterShared.WriteEventLog(message, EventLogEntryType.Error);
        }
    }
}
