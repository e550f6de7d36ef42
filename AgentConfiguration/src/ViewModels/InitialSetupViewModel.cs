/*
 * Runs the first-run setup screen: when the view loads, FirstTimeSetup runs on a background task,
 * tests the server connection, registers the agent, pushes settings to an installed MFP service
 * and then chooses one next action. Each outcome writes Status and Description on the UI thread
 * and calls one NextGo method, which stores that action in nextAction and shows the action button
 * with matching text. NextStep, called when the user acts, reads nextAction to open configuration,
 * rerun setup, ask for the key file, start the discovery application or request shutdown.
 * BusyEvent messages bracket the background work, and MpsRegistration is reused across reruns.
 */
using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Integration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
    [Export(typeof(InitialSetupViewModel))]
    internal class InitialSetupViewModel : Screen
    {
        /// <summary>
        /// Error is the zero value, so nextAction holds it until a NextGo method runs; NextStep has
        /// no branch for Error, so a click at that point does nothing.
        /// </summary>
        private enum NextActionEnum
        {
            Error = 0,
            TryRegistration,
            GetSetupPasswordFile,
            Configuration,
            InitialScan,
            Exit,
        }

        private string status;
        private string description;
        private string configurationText;
        private string actionText;
        private bool showActionButton;
        private bool hasFatalError;
        /// <summary>
        /// Key file path picked in NextStep's file dialog; it is null until a file is chosen and is
        /// reset to null when the dialog is cancelled. FirstTimeSetup passes it to RegisterAgent
        /// and quotes it in the prompt when a key is still needed.
        /// </summary>
        private string initialSetupPasswordFile;
        private readonly IEventAggregator events;
        private readonly ICommunicationService communicationService;
        /// <summary>
        /// Set only inside UI-thread callbacks by the NextGo methods, and read by NextStep to
        /// decide what the action button does.
        /// </summary>
        private NextActionEnum nextAction;

        [ImportingConstructor]
        public InitialSetupViewModel(IEventAggregator events, ICommunicationService communicationService)
        {
            this.events = events;
            this.communicationService = communicationService;
            // Only the backing field is set, so no change notification is raised during
            // construction.
            configurationText = "Configuration";
        }

        /// <summary>
        /// Chains to the importing constructor with both services null; of the uses of events, only
        /// the null-conditional publishes in NextStep and GoConfiguration check it for null.
        /// </summary>
        public InitialSetupViewModel() : this(null, null)
        {
        }

        #region UI Binding Properties
        /// <summary>
        /// Each bound property returns early when the new value equals the stored one, so
        /// property-changed notifications fire only on a real change.
        /// </summary>
        public string Status
        {
            get => status;
            set
            {
                if (status == value)
                {
                    return;
                }
                status = value;
                NotifyOfPropertyChange(() => Status);
            }
        }

        public string Description
        {
            get => description;

            set
            {
                if (description == value)
                {
                    return;
                }
                description = value;
                NotifyOfPropertyChange(() => Description);
            }
        }

        public string ConfigurationText
        {
            get => configurationText;
            set
            {
                if (configurationText == value)
                {
                    return;
                }

                configurationText = value;
                NotifyOfPropertyChange(() => ConfigurationText);
            }
        }

        public string ActionText
        {
            get => actionText;
            set
            {
                if (actionText == value)
                {
                    return;
                }
                actionText = value;
                NotifyOfPropertyChange(() => ActionText);
            }
        }

        public bool ShowActionButton
        {
            get => showActionButton;
            set
            {
                if (showActionButton == value)
                {
                    return;
                }
                showActionButton = value;
                NotifyOfPropertyChange(() => ShowActionButton);
            }
        }

        /// <summary>
        /// Reset to false at the start of every FirstTimeSetup run and set to true only by its
        /// catch block.
        /// </summary>
        public bool HasFatalError
        {
            get => hasFatalError;
            set
            {
                if (hasFatalError == value)
                {
                    return;
                }
                hasFatalError = value;
                NotifyOfPropertyChange(() => HasFatalError);
            }
        }
        #endregion

        #region internal properties

        /// <summary>
        /// Created by the first RegisterAgent call and then kept, so a retry or key-file rerun
        /// works on the same registration object; FirstTimeSetup reads it after a successful
        /// registration.
        /// </summary>
        internal MPSRegistration MpsRegistration { get; set; }

        /// <summary>
        /// When set to true, the discovery will started at the end of the setup.
        /// </summary>
        internal bool IsDeviceDiscoveryScheduled { get; set; }

        #endregion

        /// <summary>
        /// Setup runs on a thread-pool task so that loading the view is not blocked; the task makes
        /// its UI changes through Execute.OnUIThread.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);

            Task.Factory.StartNew(FirstTimeSetup);
        }

        /// <summary>
        /// A run chooses its next step in this order: a failed connection test or an exception
        /// leads to configuration, a key that is still needed leads to the key-file prompt, a
        /// failed registration leads to retry, a missing agent secret key or a blueprint
        /// registration leads to exit, and anything else leads to the initial scan.
        /// </summary>
        private void FirstTimeSetup()
        {
            HasFatalError = false;

            // The finally block clears this busy state on every exit, including the early returns
            // below and any exception.
            events.PublishOnUIThread(new BusyEvent(true, "Please Wait..."));

            try
            {
                Execute.OnUIThread(() =>
                {
                    Status = "The " + BrandingHelper.ProductShortName + " is setting up for the first time...";
                    Description = null;
                    ShowActionButton = false;
                });

                // The configuration is obtained anew on each run, including reruns started from
                // NextStep.
                IAgentConfiguration config = new MPSConfiguration().ConfigInstance;

                if (!TestServerConnection(config))
                {
                    Execute.OnUIThread(() =>
                    {
                        Status = "The " + BrandingHelper.ProductShortName + " has encountered a connection issue";
                        Description = "The " + BrandingHelper.ProductShortName + " is unable to connect to the cloud.\r\n" +
                                      "This could be due to a firewall or proxy issue.\r\n" +
                                      "Click the button to review the configuration.\r\n";
                    });
                    NextGoConfiguration();
                    return;
                }

                // The key check comes before the registered check, so a key load that needs or
                // fails its password sends the user to the key-file prompt even when RegisterAgent
                // returned true.
                bool registered = RegisterAgent(config, out var setupPasswordNeeded, initialSetupPasswordFile);
                if (setupPasswordNeeded)
                {
                    Execute.OnUIThread(() =>
                    {
                        // On the first prompt no file has been chosen, so msg is empty and no file
                        // is blamed; after the user picks a file, the message names it.
                        string msg = string.IsNullOrEmpty(initialSetupPasswordFile) ? "" :
                            "The file '" + initialSetupPasswordFile + "' may not contain a valid key.\r\n";
                        Status = "Initial setup key needed";
                        Description = "The " + BrandingHelper.ProductShortName + " is unable to register.\r\n" +
                                      msg +
                                      "Click the button to locate the initial setup key file 'SiteEncryptionKey.txt'\r\n";
                    });
                    NextGoGetSetupPasswordFile();
                    return;
                }
                else if (!registered)
                {
                    Execute.OnUIThread(() =>
                    {
                        Status = "The " + BrandingHelper.ProductShortName + " has encountered a registration issue";
                        Description = "The " + BrandingHelper.ProductShortName + " is unable to register.\r\n" +
                                      "Click the button to try again.\r\n";
                    });
                    NextGoTryAgain();
                    return;
                }

                // Reached only after a successful registration, so MpsRegistration is set here;
                // failures inside the push are logged and do not stop setup.
                PushConfigurationToMfpServiceIfInstalled(MpsRegistration, config.Communication);

                // The null-conditional chain treats a null CustomerKeys the same as an empty
                // private key.
                bool noAgentSecretKey = string.IsNullOrEmpty(MpsRegistration?.CustomerKeys?.PrivateKey);
                if (noAgentSecretKey)
                {
                    Logger.Log("[InitialSetupViewModel.FirstTimeSetup] CustomerKeys not detected. ");
                }

                // When the secret key is missing, the IsBlueprint check on the right is skipped;
                // either condition ends setup at exit without offering discovery, while
                // IsDeviceDiscoveryScheduled is still set to true.
                if (noAgentSecretKey || MpsRegistration.IsBlueprint)
                {
                    Execute.OnUIThread(() =>
                    {
                        Status = "Product has been registered";
                        Description = "The " + BrandingHelper.ProductShortName + " is now ready.\r\n" +
                                      "Click the button to exit.\r\n";
                        IsDeviceDiscoveryScheduled = true;
                    });
                    NextGoExit();
                    return;
                }

                Execute.OnUIThread(() =>
                {
                    Status = "Printer Discovery";
                    Description = "The " + BrandingHelper.ProductShortName + " is now ready, let's start discovering devices.\r\n" +
                                  "Click the button to discover what devices you have.\r\n";
                });
                NextGoInitialScan();
            }
            catch (Exception ex)
            {
                // An exception from any step above lands here: it is logged, turned into a display
                // message by CommunicationService.TranslateExceptionMessage and marked fatal, and
                // the action button is pointed at configuration.
                Logger.LogError(ex, "[InitialSetupViewModel.FirstTimeSetup] Exception:{0}", ex.Message);
                string errorMsg = CommunicationService.TranslateExceptionMessage(ex);

                Execute.OnUIThread(() =>
                {
                    Status = "Unexpected Error";
                    Description = "Oops. There was an unexpected error:\r\n" + errorMsg;
                    HasFatalError = true;
                    NextGoConfiguration();
                });
            }
            finally
            {
                events.PublishOnUIThread(new BusyEvent(false, "Please Wait..."));
            }
        }

        /// <summary>
        /// Returns only the pass or fail result of TestServerUri for the configured URL,
        /// certificate-validation setting and proxy, and discards the out detail. The busy message
        /// shown here is cleared by the finally block in FirstTimeSetup.
        /// </summary>
        private bool TestServerConnection(IAgentConfiguration config)
        {
            Logger.Log("[InitialSetupViewModel.TestServerConnection] Testing connection...");

            events.PublishOnUIThread(new BusyEvent(true, "Testing Server Connection"));

            ProxySetting proxySetting = new ProxySetting(config);
            return communicationService.TestServerUri(config.Communication.ServerUrl, config.Communication.EnforceCertificateValidation, proxySetting, out _);
        }

        /// <summary>
        /// The configuration argument is not used. Returns true when the agent is or becomes
        /// registered, and separately reports through setupPasswordNeeded that the initial setup
        /// credentials could not be unlocked; both can be true at once.
        /// </summary>
        private bool RegisterAgent(IAgentConfiguration _, out bool setupPasswordNeeded, string initialSetupPasswordFile = null)
        {
            Logger.Log("[InitialSetupViewModel.RegisterAgent] Registering device scout...");

            events.PublishOnUIThread(new BusyEvent(true, "Registering " + BrandingHelper.ProductShortName));

            MPSRegistration mpsRegistration = MpsRegistration ?? new MPSRegistration();
            MpsRegistration = mpsRegistration;

            // Preparation runs before the IsRegistered and InitialSetupFileExists checks read the
            // registration's state.
            mpsRegistration.PrepareForRegistration();

            setupPasswordNeeded = false;

            // An agent that is registered and has no initial setup file returns true at once,
            // without loading credentials or registering again, and setupPasswordNeeded stays
            // false.
            if (mpsRegistration.IsRegistered && !mpsRegistration.InitialSetupFileExists)
            {
                Logger.Log("[InitialSetupViewModel.RegisterAgent] Agent had been registered as {0}", mpsRegistration.CustomerName);
                return true;
            }

            // A null path is passed when the user has not picked a key file. PasswordNeeded and
            // PasswordFailed both set the flag, but the method carries on and may still register.
            var loadResult = mpsRegistration.TryLoadInitialSetupCredentials(initialSetupPasswordFile);
            if (loadResult == InitialSetupCredentialsLoadResult.PasswordNeeded || 
                loadResult == InitialSetupCredentialsLoadResult.PasswordFailed) 
            {
                Logger.Log("[InitialSetupViewModel.RegisterAgent] Cannot get an initial setup password to unpack the CustomerSecret.dat");
                setupPasswordNeeded = true;
            }

            // Without a registration code the method returns false, possibly with
            // setupPasswordNeeded already true, which FirstTimeSetup checks first.
            if (string.IsNullOrEmpty(mpsRegistration.RegistrationCode))
            {
                Logger.Log("[InitialSetupViewModel.RegisterAgent] Agent does not have a registration code.");
                return false;
            }

            // RegisterEvent is published only when Register leaves the registration in the
            // registered state, and the return value reflects that same state.
            mpsRegistration.Register();
            if (mpsRegistration.IsRegistered)
            {
                events.PublishOnUIThread(new RegisterEvent(mpsRegistration.CustomerName));
            }

            return mpsRegistration.IsRegistered;
        }

        /// <summary>
        /// Any exception is logged and swallowed. The service named by MfpServiceName is restarted
        /// only when the push reports that it is installed.
        /// </summary>
        private void PushConfigurationToMfpServiceIfInstalled(MPSRegistration registration, CommunicationConfiguration config)
        {
            try
            {
                MfpClientIntegration mfpServiceIntegration = new MfpClientIntegration();

                mfpServiceIntegration.PushToMfpServiceIfInstalled(registration.AgentRegistration, config, out var mfpInstalled);
                if (mfpInstalled)
                {
                    Logger.Log("[PushConfigurationToMfpServiceIfInstalled] Restarting {0}", mfpServiceIntegration.MfpServiceName);
                    CommunicationService.RestartService(mfpServiceIntegration.MfpServiceName);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[PushConfigurationToMfpServiceIfInstalled] Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Acts on the step stored by the last NextGo call, and at most one branch runs; while
        /// nextAction is still Error, nothing happens.
        /// </summary>
        public void NextStep()
        {
            if (nextAction == NextActionEnum.Configuration)
            {
                events?.PublishOnUIThread(new ConfigurationRequiredEvent());
                return;
            }

            // A retry reruns the whole setup, starting again with the connection test.
            if (nextAction == NextActionEnum.TryRegistration)
            {
                Task.Factory.StartNew(FirstTimeSetup);
                return;
            }

            if (nextAction == NextActionEnum.GetSetupPasswordFile)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog()
                {
                    FileName = "SiteEncryptionKey.txt",
                    CheckFileExists = true
                };
                // Cleared before the dialog opens, so cancelling reruns setup with no file, and
                // RegisterAgent then passes null to TryLoadInitialSetupCredentials.
                initialSetupPasswordFile = null;
                // ShowDialog returns a nullable bool, so comparing it with true treats both false
                // and null as a cancel.
                if (dialog.ShowDialog() == true)
                {
                    initialSetupPasswordFile = dialog.FileName;
                }
                Task.Factory.StartNew(FirstTimeSetup);
                return;
            }

            if (nextAction == NextActionEnum.InitialScan)
            {
                // An existing InitialScanRange.txt in the configuration folder is given Everyone
                // Modify rights before discovery starts; a failure there is only logged.
                string file = Path.Combine(AgentConfiguration.Instance.Product.ConfigurationPath, "InitialScanRange.txt");
                if (File.Exists(file))
                {
                    Logger.Log("[InitialSetupViewModel.NextStep] Set InitialScanRange.txt as deletable.");
                    SetFileEveryOneDeletable_NoThrow(file);
                }

                // Set before the launch attempt, so it stays true even if Process.Start throws.
                IsDeviceDiscoveryScheduled = true;
                try
                {
                    events.PublishOnUIThread(new BusyEvent(true, "Starting device discovery application"));

                    // If the entry assembly or its directory is not available, the empty string
                    // leaves a bare AgentDiscovery.exe path for Process.Start.
                    string currentPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
                    Process process = Process.Start(Path.Combine(currentPath ?? "", "AgentDiscovery.exe"), "/autoscan");
                    // The shutdown request waits 200 ms, then up to 5000 ms for the new process to
                    // become idle, then 800 ms: at most about 6 seconds in total, or about 1
                    // second when Process.Start returned null and the idle wait is skipped.
                    Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(200);
                        process?.WaitForInputIdle(5000); // Workaround to wait the window loaded
                        System.Threading.Thread.Sleep(800);

                        events.PublishOnUIThread(new RequestingShutDownEvent());
                    });
                }
                catch (Exception ex)
                {
                    // On a launch failure the reason is shown and no shutdown is requested; the
                    // busy state below is cleared in both cases.
                    Description = "Unable to start device discovery application due to an exception:\r\n" + ex.Message;
                }

                events.PublishOnUIThread(new BusyEvent(false, "Please Wait..."));
                return;
            }

            // Exit publishes a shutdown request and does nothing else.
            if (nextAction == NextActionEnum.Exit)
            {
                events.PublishOnUIThread(new RequestingShutDownEvent());
            }
        }

        /// <summary>
        /// Publishes the configuration request whatever value nextAction holds.
        /// </summary>
        public void GoConfiguration()
        {
            events?.PublishOnUIThread(new ConfigurationRequiredEvent());
        }

        /// <summary>
        /// Grants the Everyone well-known SID Modify rights on the file, which include delete. Any
        /// exception is logged and not rethrown.
        /// </summary>
        private void SetFileEveryOneDeletable_NoThrow(string path)
        {
            try
            {
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                FileSecurity fileSecurity = new FileSecurity();
                FileSystemAccessRule newRule = new FileSystemAccessRule(everyone, FileSystemRights.Modify, AccessControlType.Allow);
                fileSecurity.AddAccessRule(newRule);
                File.SetAccessControl(path, fileSecurity);
            }
            catch (Exception ex)
            {
                Logger.Log("[InitialSetupViewModel.SetFileEveryOneDeletable_NoThrow] Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Each NextGo method sets nextAction, the button text and the button visibility in one
        /// UI-thread callback, so the stored action and the shown button change together.
        /// </summary>
        private void NextGoConfiguration()
        {
            Execute.OnUIThread(() =>
            {
                nextAction = NextActionEnum.Configuration;
                ActionText = BrandingHelper.GetBrandedName("Configuration");
                ShowActionButton = true;
            });
        }

        private void NextGoGetSetupPasswordFile()
        {
            Execute.OnUIThread(() =>
            {
                nextAction = NextActionEnum.GetSetupPasswordFile;
                ActionText = "Locate SiteEncryptionKey.txt file";
                ShowActionButton = true;
            });
        }

        private void NextGoTryAgain()
        {
            Execute.OnUIThread(() =>
            {
                nextAction = NextActionEnum.TryRegistration;
                ActionText = "Try Again";
                ShowActionButton = true;
            });
        }

        private void NextGoInitialScan()
        {
            Execute.OnUIThread(() =>
            {
                nextAction = NextActionEnum.InitialScan;
                ActionText = "Start " + BrandingHelper.GetBrandedName("Discovery");
                ShowActionButton = true;
            });
        }

        private void NextGoExit()
        {
            Execute.OnUIThread(() =>
            {
                nextAction = NextActionEnum.Exit;
                ActionText = "Done";
                ShowActionButton = true;
            });
        }
    }
}
