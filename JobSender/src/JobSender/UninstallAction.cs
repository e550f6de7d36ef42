/*
 * Starts the installed uninstaller as a separate process and reports whether the launch worked.
 * Execute hands off to UninstallPrintAgent, which builds the path from local configuration, logs
 * it, starts the process with a silent flag in its environment, and returns without waiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;


namespace ElteLix.PrintAgent.JobSender
{
    // this action will uninstall PrintAgent when called
    public class UninstallAction: IAction
    {        
        public string Name { get { return "Uninstall"; } }

        /// <summary>
        /// The argument is not used.
        /// </summary>
        public bool Execute(object arg)
        {
            return this.UninstallPrintAgent(arg);
        }

        private bool UninstallPrintAgent(object arg)
        {
            try
            {
                var uninstallerPath = this.GetUninstallerPath();
                Logger.Log("[" + this.GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "] " +
                    "calling uninstaller '" + uninstallerPath + "'");

                ProcessStartInfo procInfo = new ProcessStartInfo(uninstallerPath);
                // Must stay false, because EnvironmentVariables is only applied when the shell is
                // not used.
                procInfo.UseShellExecute = false;

                // Silent uninstall via environment variable
                procInfo.EnvironmentVariables.Add("SILENT_UNINSTALL", "1");              
                
                Process.Start(procInfo);
                // True means the process started, not that the uninstall finished.
                return true;
            }
            catch (Exception e)
            {
                // Any failure to build the path or start the process is logged and becomes false.
                Logger.LogError("[" + this.GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "] " +
                    "Error:" + e.Message);
            }

            return false;
        }

        private string GetUninstallerPath()
        {
            // Points at the executable inside a macOS app bundle under the base install path.
            return Path.Combine(LocalConfig.Current.BaseInstallPath, "GarnoDor", "Uninstall.app/Contents/MacOS/applet");
        }
    }
}
