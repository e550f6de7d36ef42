/*
 * Entry point of a command-line tool that runs one or more agent commands and then exits. Main
 * parses the arguments into a Usage, then starts logging and shared configuration, loads cached
 * settings and checks registration. It runs the requested commands in a fixed order: uninstalled
 * status, which ends the run, then settings fetch, health report and saved jobs. A single job is
 * posted last, when both XML paths are given. Any exception from setup or a command is logged and
 * ends the process with exit code 2; help returns 1 and success returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppKit;
using Foundation;
using ElteLix.Library;
using ElteLix.PrintAgent.AgentStatus;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Interop;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Registration;

namespace ElteLix.PrintAgent.JobSender
{
    class MainClass
    {
        static int Main(string[] args)
        {
            NSApplication.Init();  // workaround for "Console App Causes NSWorkspaceDidWakeNotification To Happen Twice".

            Usage usage = new Usage(args);
            // Help is printed before logging starts, so an invalid command line leaves no log
            // entry.
            if (usage.ShowHelp)
            {
                usage.ShowUsage(Console.Out);
                return 1;
            }

            var sink = LoggingHelper.InitLogging("JobSender");

            // Runs before the settings cache loads, so the storage factory, password provider and
            // SettingsChanged handler are in place before any settings are loaded or read.
            Initialize();
            try
            {
                // The load result is ignored; it is CheckRegistration that stops the run, by
                // throwing, when the agent is not configured or not registered.
                JobSender.LoadSettingsCache();
                JobSender.CheckRegistration();

                if (usage.SendUninstalledStatus)
                {
                    // Returns before the other flags are checked, so combining
                    // -sendUninstalledStatus with other options runs only this command.
                    JobSender.SendUninstalledStatus();
                    sink?.Dispose();
                    return 0;
                }

                if (usage.FetchSettings)
                {
                    JobSender.FetchSettings();
                }

                if (usage.SendHealthReport)
                {
                    JobSender.SendHealthReport();
                }

                if (usage.SendSavedJobs)
                {
                    JobSender.SendSavedJobs();
                }

                // Usage lets a single path through when another command flag is set; in that case
                // this step is skipped.
                if (!string.IsNullOrEmpty(usage.JobXmlFile) && !string.IsNullOrEmpty(usage.PrinterXmlFile))
                {
                    JobSender.PostJob(usage.JobXmlFile, usage.PrinterXmlFile);
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"[MainClass.Main] Failed with error: {e}");
                // Environment.Exit ends the process here, so the code after the catch runs only
                // when no exception occurred.
                Environment.Exit(2);
            }

            sink?.Dispose();

            return 0;
        }

        /// <summary>
        /// Sets process-wide hooks before settings are touched. The SettingsChanged handler
        /// reapplies the logging level, broadcasting it, and the daemon state on every change.
        /// </summary>
        private static void Initialize()
        {
            LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
            LocalConfig.Current.PrintAgentType = PrintAgentType.Mac;
            SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreateGarnoDorMachinePassword;
            Interop.AssetManagement.InitializeSettings();
            PCInfo.OSPlatFormStringRetriver = MacHelper.GetOSPlatformString;
            SettingsManager.Instance.SettingsChanged += (object sender, EventArgs e) =>
            {
                Logger.Log("[MainClass] SettingsChanged detected");
                JobSender.UpdateLoggingLevel(postNotification: true);
                JobSender.ConfigurateSpoolerService();
            };

            SettingsManager.Instance.RegisterAction(new UninstallAction());
            SettingsManager.Instance.RegisterAction(new RemoteLogTransferAction(null));

        }
    }

    #region Usage

    /// <summary>
    /// Option names match case-insensitively. ShowHelp is set by -help, by any unrecognized option,
    /// or by a run with no command flag and a missing job or printer path.
    /// </summary>
    sealed class Usage
    {
        /// <summary>
        /// Keyed by upper-cased option name; a repeated option keeps its last value.
        /// </summary>
        private Dictionary<string, string?> options = new Dictionary<string, string?>();

        public Usage(string[] args)
        {
            ReadArgs(args);

            // process command line 
            foreach (KeyValuePair<string, string?> option in options)
            {
                // Keys are already upper-cased by ReadArgs; flag options ignore their value.
                switch (option.Key.ToUpper())
                {
                    case "-SENDHEALTHREPORT":
                        SendHealthReport = true;
                        break;

                    case "-SENDUNINSTALLEDSTATUS":
                        SendUninstalledStatus = true;
                        break;

                    case "-SENDSAVEDJOBS":
                        SendSavedJobs = true;
                        break;

                    case "-FETCHSETTINGS":
                        FetchSettings = true;
                        break;

                    case "-JOBXMLFILE":
                        JobXmlFile = option.Value;
                        break;

                    case "-PRINTERXMLFILE":
                        PrinterXmlFile = option.Value;
                        break;

                    case "-HELP":
                    default:
                        ShowHelp = true;
                        break;
                }
            }

            // Job mode needs both paths. Example: only -jobXmlFile:a.xml sets ShowHelp, while
            // -sendSavedJobs -jobXmlFile:a.xml does not, and Main then skips the job post.
            if (!ShowHelp && !SendHealthReport && !SendUninstalledStatus && !FetchSettings && !SendSavedJobs)
            {
                if (string.IsNullOrEmpty(JobXmlFile))
                {
                    ShowHelp = true;
                }

                if (string.IsNullOrEmpty(PrinterXmlFile))
                {
                    ShowHelp = true;
                }
            }
        }

        public bool ShowHelp { get; private set; }
        public bool SendHealthReport { get; private set; }
        public bool SendUninstalledStatus { get; private set; }
        public bool SendSavedJobs { get; private set; }
        public bool FetchSettings { get; private set; }
        public string? JobXmlFile { get; private set; }
        public string? PrinterXmlFile { get; private set; }

        /// <summary>
        /// Splits each argument at its first colon and strips one pair of surrounding double quotes
        /// from the value. Example: -jobXmlFile:"/tmp/a b.xml" stores /tmp/a b.xml under
        /// -JOBXMLFILE. With no colon, IndexOf gives -1, so the value becomes the whole argument;
        /// flag options never read it.
        /// </summary>
        private void ReadArgs(string[] args)
        {
            foreach (var arg in args)
            {
                int index = arg.IndexOf(':');
                string name = (index == -1) ? arg : arg.Substring(0, index);
                string value = arg.Substring(index + 1);

                if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
                {
                    value = value.Substring(1, value.Length - 2);
                }

                options[name.ToUpper()] = value;
            }
        }

        /// <summary>
        /// Option names are shown in mixed case; matching ignores case, so either form works.
        /// </summary>
        public void ShowUsage(TextWriter textWriter)
        {
            textWriter.WriteLine("Command line usage:");
            textWriter.WriteLine("  -help                       show the command line usage");
            textWriter.WriteLine("  -fetchSettings              fetch new settings from the Beacon server");
            textWriter.WriteLine("  -sendHealthReport           send a health report to the Beacon server");
            textWriter.WriteLine("  -sendUninstalledStatus      send a uninstalled status to the Beacon server");
            textWriter.WriteLine("  -sendSavedJobs              send job transactions saved in JobUpload folder");
            textWriter.WriteLine("  -jobXmlFile:<filename>      specify the job xml file");
            textWriter.WriteLine("  -printerXmlFile:<filename>  specify the logical printer xml file");
        }
    }
    #endregion
}
