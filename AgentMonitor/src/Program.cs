/*
 * Chooses one of three modes from the command-line arguments. "/check" (any case) runs a
 * windowless health check that, for an administrator, reads the agent service status and then
 * starts it, force-restarts it or queries its health over the named pipe, logging each outcome and
 * writing event-log entries. "restartsvc" (exact match) restarts the service and exits with the
 * restart's result; MonitorService.RestartMPSServiceByElevation launches this mode elevated and
 * reads that exit code. Any other run sets the WPF language, enforces a single instance, loads
 * configuration and logging, and runs the WPF App.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Models;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Default = ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources.Strings;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor
{
    sealed class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Registered before the mode is chosen so unhandled exceptions in all three modes
            // reach the shared handler.
            AppDomain.CurrentDomain.UnhandledException += Common.Utility.OnUnhandledException;

            if (args.Any(arg => string.Compare(arg, "/check", StringComparison.OrdinalIgnoreCase) == 0))
            {
                Logger.Log("{0}[AgentMonitor](CheckService) Started checking Agent service.", Environment.NewLine);
                // Configuration errors are logged instead of shown in a message box, since this
                // mode has no window, and the check continues.
                InitializeConfiguration(suppressException: true);
                Logger.InitializeDefaultLogging("AgentMonitorCheck");
                // A non-administrator makes the check return at once, after logging the reason.
                if (!Common.Utility.IsUserAnAdmin)
                {
                    Logger.Log("[{0}](CheckService) Failed to check the Agent service as user is not in administrator group.", "AgentMonitorCheck");
                    return;
                }

                try
                {
                    CheckMPSService(AgentConfiguration.Instance.Product.DiagnosticsPath);
                    Logger.Log("[{0}](CheckService) Completed Agent service checking.", "AgentMonitorCheck");
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[{0}](CheckService) Failed to check the Agent service due to exception.", "AgentMonitorCheck");
                }
                return;
            }
            // Compared case-sensitively, unlike "/check", so only the exact argument passed by
            // RestartMPSServiceByElevation matches.
            if (args.Contains("restartsvc"))
            {
                // Stays -1 when the user is not an administrator, so the waiting parent receives
                // -1 rather than a restart result.
                int exitcode = -1;
                using (MonitorService monitorService = new MonitorService())
                {
                    if (monitorService.IsUserAnAdmin)
                    {
                        using (MPSService mpsService = new MPSService(monitorService))
                        {
                            exitcode = mpsService.RestartMPSService();
                        }
                    }
                    else
                    {
                        Logger.LogError("[Program](Main) Insufficient user privilege to restart Agent service.");
                    }
                }
                // Passes the code back to the waiting parent process; the return after it is never
                // reached.
                Environment.Exit(exitcode);
                return;
            }

            // WPF formats bound values as en-US by default; overriding the Language metadata makes
            // it use the current culture instead.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            using (ApplicationInstanceEnforcer instanceEnforcer = new ApplicationInstanceEnforcer("Monitor", Default.ApplicationTitle))
            {
                // The application starts only when EnforceSingleInstance returns true; otherwise
                // Main falls through and exits.
                if (instanceEnforcer.EnforceSingleInstance())
                {
                    // Configuration is loaded before logging is set up; a load failure is shown in
                    // a message box and startup still continues.
                    InitializeConfiguration();
                    InitializeLogging();
                    // The ShutdownEventHandler stays alive for the whole of app.Run and is
                    // disposed once the application has shut down.
                    using (new ShutdownEventHandler())
                    {
                        App app = new App();
                        app.InitializeComponent();
                        // Blocks until the application shuts down, which MEFBootstrapper triggers
                        // when the main window closes.
                        app.Run();
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This blind exception should only be thrown up")]
        private static void InitializeConfiguration(bool suppressException = false)
        {
            try
            {
                AgentConfiguration.LoadConfiguration();
            }
            catch (Exception exception)
            {
                // Interactive runs report the failure to the user; the check mode only logs it.
                // Neither rethrows.
                if (!suppressException)
                {
                    MessageBox.Show(exception.Message, Default.ApplicationErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    Logger.LogError(exception, "[{0}](InitializeConfiguration) Failed to load the agent configuration.", "Program");
                }
            }
        }

        private static void InitializeLogging()
        {
            Logger.InitializeDefaultLogging("AgentMonitor");
        }

        private static void CheckMPSService(string diagnosticsPath)
        {
            // The same branded event source name is used for the warning and error events this
            // check writes.
            var eventSourceName = BrandingHelper.GetBrandedName(Default.ApplicationTitle);
            using (MonitorService monitorService = new MonitorService())
            using (MPSService mpsService = new MPSService(monitorService))
            {
                // Status must be refreshed first; HasError, ErrorMessage and ServiceStatus below
                // reflect this call.
                mpsService.UpdateMPSServiceStatus();
                if (!mpsService.HasError)
                {
                    Logger.Log("[{0}](CheckMPSService) Getting the latest Agent service status: {1}", "AgentMonitorCheck", mpsService.ServiceStatus);
                    // Stopped: the force-start warning is recorded before a start is attempted,
                    // which passes false where the StartPending case passes true.
                    if (mpsService.ServiceStatus.Equals(ServiceControllerStatus.Stopped))
                    {
                        monitorService.MarkNeedForceStartWarning(diagnosticsPath, eventSourceName);
                        Logger.LogError(Default.ServiceForceStartWarning, mpsService.ServiceName);
                        mpsService.TryStartMPSService(false, diagnosticsPath, eventSourceName);
                    }
                    else if (mpsService.ServiceStatus.Equals(ServiceControllerStatus.Running))
                    {
                        // Running: the agent's own health is queried over the named pipe, and an
                        // unhealthy agent causes a forced restart.
                        using (MPSServiceAgent mpsAgentService = new MPSServiceAgent(monitorService))
                        {
                            Logger.Log("[{0}](CheckMPSService) Start updating agent status through WCF namedpipe.", "AgentMonitorCheck");
                            mpsAgentService.UpdateAgentStatus();
                            if (!mpsAgentService.IsHealthy)
                            {
                                Logger.Log("[{0}](CheckMPSService) Agent service has unhealthy agent status and needs to be force restarted.", "AgentMonitorCheck");
                                mpsService.ForceRestartMPSService(diagnosticsPath, eventSourceName);
                            }
                            else
                            {
                                Logger.Log("[{0}](CheckMPSService) Agent service has healthy agent status.", "AgentMonitorCheck");
                            }
                        }
                    }
                    else if (mpsService.ServiceStatus.Equals(ServiceControllerStatus.StopPending))
                    {
                        mpsService.ForceRestartMPSService(diagnosticsPath, eventSourceName);
                    }
                    else if (mpsService.ServiceStatus.Equals(ServiceControllerStatus.StartPending))
                    {
                        mpsService.TryStartMPSService(
                              true,
                              diagnosticsPath, eventSourceName);
                    }
                }
                else
                {
                    // A status read failure is logged and also written as an error event under the
                    // branded source name.
                    Logger.LogError("[{0}](CheckMPSService) There is an error during updating the Agent service status, {1}", "AgentMonitorCheck", mpsService.ErrorMessage);
                    monitorService.MarkForceStartError(eventSourceName, mpsService.ErrorMessage);
                }
            }
        }
    }
}
