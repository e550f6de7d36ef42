/*
 * Starts the discovery UI. It registers Utility.OnUnhandledException for exceptions that nothing
 * catches, reads the /verbose and /autoscan switches, and lets startup continue only when
 * single-instance enforcement succeeds. Configuration is loaded before logging is set up. The WPF
 * App then runs inside a ShutdownEventHandler scope, which is disposed when Run returns.
 */
using System;
using System.Linq;
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    internal sealed class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment thread, so Main must keep this attribute.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += Utility.OnUnhandledException;

            // A switch must be a whole argument, matched ignoring case, so "/VERBOSE" counts but
            // "/verbose=1" does not.
            bool verboseLogging = args.Any(arg => string.Compare(arg, "/verbose", StringComparison.OrdinalIgnoreCase) == 0);
            // AutoScan is a static flag, so it is set here before the App is created and run.
            MainWindow.AutoScan = args.Any(arg => string.Compare(arg, "/autoscan", StringComparison.OrdinalIgnoreCase) == 0);

            using (var sei = new ApplicationInstanceEnforcer("Discovery", Resources.Caption_MainWindow, false))
            {
                // When enforcement returns false, the process exits before configuration or
                // logging is touched.
                if (!sei.EnforceSingleInstance())
                {
                    return;
                }

                InitializeConfiguration();
                InitializeLogging(verboseLogging);

                using (var shutdownHandler = new ShutdownEventHandler())
                {
                    App app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
            }
        }

        private static void InitializeConfiguration()
        {
            try
            {
                AgentConfiguration.LoadConfiguration();
            }
            catch (Exception ex)
            {
                // Reached only when loading throws. If the service is installed, the error is
                // shown and startup carries on; otherwise standalone mode picks a writeable
                // diagnostics path.
                if (AgentConfiguration.Instance.Product.IsAgentServiceInstalled)
                {
                    MessageBox.Show(ex.Message, Resources.Caption_MainWindow.GetBrandedName(), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    InitializeInStandaloneMode();
                }
            }
        }

        private static void InitializeLogging(bool verboseLogging)
        {
            // Runs after InitializeConfiguration, so the logger starts with whatever configuration
            // load produced.
            Logger.InitializeDefaultLoggingWithAssetManagement(Resources.LoggingSourceName);

            if (verboseLogging)
            {
                Logger.IncludeVerbose = true;
            }
        }

                /// <summary>
        /// Initialize configuration in standalone mode, when agent service is not available.
        /// </summary>
        private static void InitializeInStandaloneMode()
        {
            Logger.Log("[Program] The Agent service is not installed. Initializing for standalone mode.");
            AgentConfiguration.Instance.Product.ChooseWriteableDiagnosticsPath();
        }
    }
}
