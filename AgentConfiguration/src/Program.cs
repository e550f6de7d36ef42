/*
 * Entry point of the configuration tool, with three modes. /ExportSiteEncryptionKey loads the
 * registration and shows the stored site password in a dialog. A CONFIGAGENT argument configures
 * and registers the agent from the command-line arguments and returns on success; on failure it
 * sets exit code -1 in silent mode or shows a warning. Otherwise, including after a failed
 * non-silent CONFIGAGENT run, it requires administrator rights and a single running instance,
 * loads configuration and logging, and runs the WPF App.
 */
using System;
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;
using System.Security.Principal;
using Microsoft.Win32;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using System.ServiceProcess;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System.Configuration;
using Newtonsoft.Json;
using System.Security.Authentication;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models;
using System.Linq;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration
{
    internal class Program
    {
        private const string LoggingSourceName = "AgentConfiguration";

        [STAThread]
        private static void Main(string[] args)
        {
            // Registered first so that every mode reports unhandled exceptions.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Utility.OnUnhandledException);

            // Matches the whole argument, ignoring case. This mode returns before the
            // single-instance enforcer is created.
            if (args.Any(x => String.Compare(x, "/ExportSiteEncryptionKey", StringComparison.OrdinalIgnoreCase) == 0))
            {
                try
                {
                    // Passing true suppresses the load-error box, so the export continues even if
                    // loading fails.
                    InitializeConfiguration(true);
                    var registration = new AgentRegistration();
                    if (!registration.TryLoadRegistration())
                    {
                        throw new InvalidOperationException("Not registered.");
                    }

                    // A null CustomerKeys object and an empty password both end here.
                    if (string.IsNullOrEmpty(registration.CustomerKeys?.SitePassword))
                    {
                        throw new InvalidOperationException("Your installation did not keep a site password.");
                    }

                    var window = new SitePasswordExportView
                    {
                        Title = "Export Site Encryption Key",
                    };

                    var textBox = window.FindName("textBoxSitePassword") as TextBox;
                    if (textBox == null)
                    {
                        throw new InvalidOperationException("TextBox not found.");
                    }

                    textBox.Text = registration.CustomerKeys.SitePassword;
                    textBox.SelectAll();
                    window.ShowDialog();
                }
                catch (Exception exception)
                {
                    // Every failure in this mode, including the checks above, ends in this box,
                    // and the method then returns.
                    MessageBox.Show("Unable to export site encryption key:\r\n" + exception.Message, "Export Site Encryption Key", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                return;
            }


            // Ensure a single instance is running
            var applicationInstanceEnforcer = new ApplicationInstanceEnforcer("Configuration", Strings.ApplicationTitle, bringFocus: false);

            try
            {
                // Command line open option detection
                var arguments = CommunicationService.GetArguments();
                // Silent only when SILENTMODE parses as true, ignoring case. A missing or
                // unparsable value means not silent.
                var isSilentMode = arguments.TryGetValue("SILENTMODE", out var silentModeText) && bool.TryParse(silentModeText, out var silentModeValue) && silentModeValue;
                if (arguments.ContainsKey("CONFIGAGENT"))
                {
                    // Configuration and logging are loaded before ConfigAndRegister runs, without
                    // showing load errors.
                    InitializeConfiguration(true);
                    Logger.InitializeDefaultLogging(LoggingSourceName);
                    Logger.Log("[Program](Main)ConfigAndRegister started.");
                    string errorMessage;
                    var configured = MPSConfigureAgent.ConfigAndRegister(arguments, out errorMessage);
                    Logger.Log("[Program](Main)ConfigAndRegister finished successfully: {0} and errorMessage: {1}", configured, errorMessage);
                    // A successful run returns here, and the finally block still disposes the
                    // enforcer.
                    if (configured)
                    {
                        return;
                    }

                    if (isSilentMode)
                    {
                        Environment.ExitCode = -1;
                    }
                    else
                    {
                        // After this warning, execution falls through to the admin check and opens
                        // the normal UI.
                        Utility.MessageBoxTimeout(null, string.Format(Strings.FailedToConfigureAgent, errorMessage), BrandingHelper.GetBrandedName(Strings.ApplicationTitle), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, 5000);
                    }
                }

                // Silent mode never opens the UI, whether or not CONFIGAGENT ran.
                if (isSilentMode)
                {
                    return;
                }
                
                if (Utility.IsUserAnAdmin)
                {
                    // The window opens only when this process wins the single-instance check;
                    // otherwise Main ends quietly.
                    if (applicationInstanceEnforcer.EnforceSingleInstance())
                    {
                        InitializeConfiguration();

                        // Logging may already have been initialised by the CONFIGAGENT branch.
                        if (Logger.SourceName == null)
                        {
                            Logger.InitializeDefaultLogging(LoggingSourceName);
                        }

                        using (new ShutdownEventHandler())
                        {
                            var application = new App();
                            application.InitializeComponent();
                            application.Run();
                        }
                    }
                }
                else
                {
                    // Notification the user that administrator privileges are required
                    System.Windows.Forms.MessageBox.Show(Strings.ErrorUserMustBeAdmin, BrandingHelper.GetBrandedName(Strings.ApplicationTitle), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            finally
            {
                applicationInstanceEnforcer?.Dispose();
            }
        }

        /// <summary>
        /// Loads the agent configuration. A load failure is caught and shown in a message box
        /// unless suppressed, so startup continues either way.
        /// </summary>
        private static void InitializeConfiguration(bool suppressErrorMessage = false)
        {
            // Load configuration settings
            try
            {
                Common.AgentConfiguration.AgentConfiguration.LoadConfiguration();               
            }
            catch (Exception exception)
            {
                if (!suppressErrorMessage)
                {
                    // Notify the user
                    System.Windows.Forms.MessageBox.Show(exception.Message,
                        BrandingHelper.GetBrandedName(Strings.ApplicationTitle),
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }
    }
}
