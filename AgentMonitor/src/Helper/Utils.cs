using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Models;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using System.Globalization;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper
{
    class Utils
    {
        /// <summary>
        /// Adds the UAC shield to the specified <see cref="ToolStripMenuItem"/> if required.
        /// </summary>
        /// <param name="menuItem">Menu item to add UAC shield icon to.</param>
        public static void SetUACShield(ToolStripMenuItem menuItem)
        {
            // Check if the current OS is Windows Vista (version 6.0) or later and the user is not an admin
            if (Environment.OSVersion.Version.Major >= 6 && !Utility.IsUserAnAdmin)
            {
                // Add the UAC shield icon
                menuItem.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
                menuItem.Image = Utility.ShieldIconImage;
            }
        }

        /// <summary>
        /// Determine if there is a configuration executable in the same folder 
        /// </summary>
        public static bool CanRunConfigurationUI
        {
            // Checked on every read, so the menu follows the file being added or removed.
            get { return File.Exists(Path.Combine(ExecutableFolder, Constants.ConfigurationUI_Name)); }
        }

        /// <summary>
        /// Gets the location of the executable
        /// </summary>
        public static string ExecutableFolder
        {
            get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
        }

        /// <summary>
        /// Run the exe located in the executable folder
        /// </summary>
        public static void StartConfigurationUI()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(ExecutableFolder, Constants.ConfigurationUI_Name);

            // Check if the current user is an admin
            if (!Utility.IsUserAnAdmin)
            {
                // Set the process to be run as an administrator
                startInfo.Verb = "runas";
            }

            try
            {
                Process.Start(startInfo);
            }
            catch
            { }
        }

        /// <summary>
        /// Every failure is swallowed, including a bad format string and lacking the rights needed
        /// to create the event source.
        /// </summary>
        internal static void WriteToEventLog(string sourceName, EventLogEntryType eventType, string format, params object[] args)
        {
            try
            {
                var message = string.Format(format, args);

                // Write to Trace too
                Trace.WriteLine(sourceName + " : " + message);

                if (!EventLog.SourceExists(sourceName))
                {
                    // Creating a source registers it under the Application log and needs
                    // administrative rights.
                    EventLog.CreateEventSource(sourceName, "Application");
                }

                EventLog.WriteEntry(sourceName, message, eventType);
            }
            catch { }
        }

        /// <summary>
        /// Overwrites the file, so it holds only the latest force-start time in UTC, written in the
        /// invariant RFC1123 "R" format. A blank path skips the write silently.
        /// </summary>
        internal static void MarkMPSSerivceForceStart(string diagnosticsPath)
        {
            if (!string.IsNullOrWhiteSpace(diagnosticsPath))
            {
                try
                {
                    File.WriteAllText(Path.Combine(diagnosticsPath, "AgentServiceFC.log"), DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to store the Agent Service force start time.");
                }
            }
        }
    }
}
