/*
 * Parses arguments, refuses to update when a prerequisite fails, runs the update on a background
 * thread and turns the outcome into the process exit code. A help request and each failed check
 * return -1 before any updater thread exists. In execution mode the updater starts through
 * AgentUpdater.StartUpdater, a progress UI may be shown from the main thread, and Main then waits
 * up to one hour for the updater thread.
 */
using System;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent.Updater;
using ElteLix.PrintAgent.PrintAgentUpdater.Properties;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintAgentUpdater
{
    internal class Program
    {
        // Return exit code to indicate result.
        // Return 0 : indicate success for upgrade; positive number for killing updater process
        // Return negative number: indicate upgrade failure.
        [STAThread]
        private static int Main(string[] args)
        {
            // Usage decides the mode: ShowHelp returns early, and only IsExecutionMode starts an
            // updater.
            Usage usage = new Usage(args);

            // Command invalid, show help message.
            if (usage.ShowHelp)
            {
                StringBuilder builder = new StringBuilder();
                if (!string.IsNullOrEmpty(usage.UnknownArg))
                {
                    builder.Append(string.Format("Unknown argument '{0}'\n\n", usage.UnknownArg));
                }

                builder.Append("Command line usage:\n");
                builder.Append(string.Format("   PrintAgentUpdater.exe [OPTION]...\n\n"));

                builder.Append("Options:\n");
                builder.Append(string.Format("   {0}  Roll back the upgrade.\n", "/ROLLBACK"));

                // Help text goes through ShowErrorWhenInteractive, and the process still exits
                // with the failure code -1.
                Helper.ShowErrorWhenInteractive(builder.ToString());
                return -1;
            }

            // The enforcer is created before any mode check and disposed when Main returns, but
            // only execution mode acts on IsOnlyInstance.
            using (Updater.Utilities.ApplicationInstanceEnforcer enforcer = new Updater.Utilities.ApplicationInstanceEnforcer("Global\\ED9E4A56-PrintAgentUpdater"))
            {
                Thread updaterBackgroundThread = null;
                Helper.InitializeLogging(usage);

                if (usage.IsExecutionMode)
                {
                    if (!enforcer.IsOnlyInstance)
                    {
                        Helper.ShowErrorWhenInteractive(Strings.AnotherInstanceIsAlreadyRunning, Helper.BrandedApplicationTitle);
                        return -1;
                    }

                    if (!Common.IsSupportedOs())
                    {
                        Helper.ShowErrorWhenInteractive(Strings.UnsupportedOs);
                        return -1;
                    }

                    if (!Common.IsSupportedOsSp())
                    {
                        Helper.ShowErrorWhenInteractive(Strings.UnsupportedOsSp, "1");
                        return -1;
                    }

                    if (!Common.IsSupportedDotNet(DotNetVersion.Net40))
                    {
                        Helper.ShowErrorWhenInteractive(Strings.UnsupportedDotNet, "4.0");
                        return -1;
                    }

                    // Either an administrator or the system account may run the update.
                    if (!Helper.IsAdminUser && !Helper.IsSystemAccount)
                    {
                        Helper.ShowErrorWhenInteractive(Strings.ErrorUserMustBeAdmin);
                        return -1;
                    }

                    AppInfo appInfo = new AppInfo();
                    UpdaterBase asyncUpdater = new PrintAgentUpdater(usage, appInfo);

                    // Checked after AppInfo is built but before the updater thread starts, so a
                    // Jalvitor install is left untouched.
                    if (appInfo.IsJalvitorPrintAgent)
                    {
                        Helper.ShowErrorWhenInteractive(Strings.UnsupportedJalvitorInstallation);
                        return -1;
                    }

                    updaterBackgroundThread = AgentUpdater.StartUpdater(usage, asyncUpdater);
                }

                // The progress UI is shown when requested, or when running interactively with
                // InitiatorSessionId below 0 under an account other than the system account. This
                // can happen even when no updater thread was started.
                if (usage.RunProgressUI || ((Helper.IsInteractive && usage.InitiatorSessionId < 0) && !Helper.IsSystemAccount))
                {
                    Common.ShowProgressUI(usage);
                }

                int exitCode = 0; // Indict success.

                Logger.Log("[Program] (Main) Waiting for updater task...");
                if (updaterBackgroundThread != null)
                {
                    // Join returns false after one hour, giving exit code -2. When there is no
                    // thread, as outside execution mode, the code stays 0.
                    exitCode = updaterBackgroundThread.Join(TimeSpan.FromHours(1)) ? 0 : -2;
                }

                Logger.Log("[Program] (Main) Exits with code:{0}", exitCode);
                return exitCode;
            }
        }
    }
}
