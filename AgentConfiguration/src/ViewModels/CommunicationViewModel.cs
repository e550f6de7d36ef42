/*
 * Backs the agent configuration screen. It is a Caliburn.Micro screen exported through MEF as
 * ICommunicationViewModel, editing the server address, proxy, certificate enforcement, logging,
 * update mode and admin actions. Most properties read and write straight through
 * MPSConfiguration.ConfigInstance or the ProxySetting wrapped around it, and every real change
 * goes through OnSettingChanged, which marks settings unsaved and discards the last connection
 * test result. Connection tests, setting refreshes, service restarts and schedule lookups run on
 * thread-pool threads, guarded by a lock or Interlocked flags. SaveSettings persists the
 * configuration, may push it to an installed MFP client and restart that service, then offers to
 * restart the agent service.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Integration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
    /// <summary>
    /// Handles RegisterEvent through the aggregator subscription made in the constructor, and is
    /// resolved by MEF through the ImportingConstructor.
    /// </summary>
    [Export(typeof(ICommunicationViewModel))]
    sealed class CommunicationViewModel : ValidatingScreen<CommunicationViewModel>, ICommunicationViewModel, IHandle<RegisterEvent>
    {
        /// <summary>
        /// Only SaveSettings reads this, to decide whether to publish ConfigurationDoneEvent after
        /// a successful save.
        /// </summary>
        public bool InInitialSetup { private get; set; }
        /// <summary>
        /// Fetched once in the constructor. It is used both to strip the stored URL down for
        /// display and to rebuild the full path when the address is edited.
        /// </summary>
        readonly string serverAppPath;
        /// <summary>
        /// Not readonly because ReLoadConfiguration replaces it with a wrapper over the reloaded
        /// configuration.
        /// </summary>
        ProxySetting proxySetting;

        readonly ICommunicationService communicationService;
        readonly AgentRegistration agentRegistration = new AgentRegistration();
        readonly IMessageBox messageBox;
        private IWindowManager windowManager = null;
        readonly IEventAggregator events;
        readonly MPSConfiguration mpsConfiguration = null;

        /// <summary>
        /// Lock object for TestServer, so the start-of-test resets and the worker's result writes
        /// never interleave.
        /// </summary>
        readonly object testServerObj = new object();
        /// <summary>
        /// Null means the display value has not been derived from the stored URL yet. The ServerUrl
        /// getter fills it lazily, and ReLoadConfiguration clears it to force a rebuild.
        /// </summary>
        string serverUrl = null;
        bool serverTestFailed;
        bool serverTestUnknown;
        bool serverTestSucceed;
        string serverTestResult;
        string scheduleNextTime = string.Empty;
        bool isTestingServer;
        bool isInAdminView;
        bool isUserRegistered = false;
        bool canRefreshSetting = true;
        string refreshStatus = null;
        /// <summary>
        /// 0 when idle and 1 while a restart runs, switched with Interlocked so concurrent requests
        /// collapse into one.
        /// </summary>
        int restartMPSServiceInProgress = 0;
        /// <summary>
        /// Same 0/1 Interlocked guard, for schedule lookups started from both the tab change and
        /// the refresh worker.
        /// </summary>
        int updateScheduleNextTimeInProgress = 0;

        [ImportingConstructor]
        public CommunicationViewModel(ICommunicationService communicationService, IMessageBox messageBox, IWindowManager windowManager,
            IEventAggregator events)
        {
            // Dependencies are stored before Subscribe, so a RegisterEvent delivered right away
            // finds them set.
            this.communicationService = communicationService;
            this.messageBox = messageBox;
            this.windowManager = windowManager;
            this.events = events;
            events.Subscribe(this);
            // The config instance must exist before the next lines, because the ProxySetting is
            // built over it.
            mpsConfiguration = new MPSConfiguration();

            serverAppPath = communicationService.GetServerAppPath();
            proxySetting = new ProxySetting(mpsConfiguration.ConfigInstance);
        }
        /// <summary>
        /// Range 1–65535 is checked with HasProxy as the guard property and ValidateWhileDisabled
        /// off, tying the check to the proxy switch.
        /// </summary>
        [RangeEx(1, 65535, ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = "ErrorMessageProxyPort", GuardProperty = "HasProxy", ValidateWhileDisabled = false)]
        public int ProxyPort
        {
            // An unset port reads as 8080.
            get => proxySetting.ProxyPort ?? 8080;

            set
            {
                // Compares the nullable stored port with the int. When nothing is stored and the
                // user confirms 8080, the values differ, so 8080 gets written explicitly.
                if (proxySetting.ProxyPort != value)
                {
                    proxySetting.ProxyPort = value;
                    // Proxy properties flush the wrapper on every change, while the
                    // ConfigInstance-backed properties below only change memory until
                    // SaveSettings.
                    proxySetting.Flush();
                    NotifyOfPropertyChange(() => ProxyPort);
                    OnSettingChanged();
                }
            }
        }

        [HostnameValidator(ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = "ErrorMessageProxyServerAddress", GuardProperty = nameof(HasProxy))]
        public string ProxyServer
        {
            get => proxySetting.ProxyServer;

            set
            {
                if (proxySetting.ProxyServer != value)
                {
                    proxySetting.ProxyServer = value;
                    proxySetting.Flush();
                    NotifyOfPropertyChange(() => ProxyServer);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// Only the address is validated here. The full stored URL is built in the setter.
        /// </summary>
        [ServerUrlValidation(ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = "ErrorMessageServerAddress")]
        public string ServerUrl
        {
            get
            {
                if (serverUrl == null) serverUrl = FormulatedStoredServerUrl(mpsConfiguration.ConfigInstance.Communication.ServerUrl);
                return serverUrl;
            }

            set
            {
                if (serverUrl != value)
                {
                    serverUrl = value;
                    // Stores the result of GetMPSServerAppFullPath for the typed value and
                    // serverAppPath, or an empty string when that returns null. Only this field
                    // keeps the display form.
                    mpsConfiguration.ConfigInstance.Communication.ServerUrl = CommunicationService.GetMPSServerAppFullPath(value, serverAppPath) ?? "";
                    NotifyOfPropertyChange(() => ServerUrl);
                    // ServerTestFullPath is derived from ServerUrl, so bound test-path views must
                    // be refreshed too.
                    NotifyOfPropertyChange(() => ServerTestFullPath);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// Passed to TestServerUri and saved with the configuration. It has no flush of its own.
        /// </summary>
        public bool EnforceCertValidation
        {
            get => mpsConfiguration.ConfigInstance.Communication.EnforceCertificateValidation;

            set
            {
                if (mpsConfiguration.ConfigInstance.Communication.EnforceCertificateValidation != value)
                {
                    mpsConfiguration.ConfigInstance.Communication.EnforceCertificateValidation = value;
                    NotifyOfPropertyChange(() => EnforceCertValidation);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// ServerTestFailed, ServerTestUnknown and ServerTestSucceed form a tri-state.
        /// OnSettingChanged sets Unknown, and TestServer moves to Succeed or Failed.
        /// </summary>
        public bool ServerTestFailed
        {
            get => serverTestFailed;

            set
            {
                if (serverTestFailed != value)
                {
                    serverTestFailed = value;
                    NotifyOfPropertyChange(() => ServerTestFailed);
                }
            }
        }

        public bool ServerTestUnknown
        {
            get => serverTestUnknown;

            set
            {
                if (serverTestUnknown != value)
                {
                    serverTestUnknown = value;
                    NotifyOfPropertyChange(() => ServerTestUnknown);
                }
            }
        }

        /// <summary>
        /// Negates the group error check from the ValidatingScreen base. CanTestServer and
        /// CanSaveSettings depend on it.
        /// </summary>
        public bool NoValidationErrors => !HasErrorsByGroup();

        public bool ServerTestSucceed
        {
            get => serverTestSucceed;

            set
            {
                if (serverTestSucceed != value)
                {
                    serverTestSucceed = value;
                    NotifyOfPropertyChange(() => ServerTestSucceed);
                }
            }
        }

        /// <summary>
        /// Switching the proxy changes which fields are editable and validated, so it raises change
        /// notices for the dependent guards and the proxy address and port.
        /// </summary>
        public bool HasProxy
        {
            get => proxySetting.HasProxy;

            set
            {
                if (proxySetting.HasProxy != value)
                {
                    proxySetting.HasProxy = value;
                    proxySetting.Flush();
                    NotifyOfPropertyChange(() => HasProxy);
                    NotifyOfPropertyChange(() => ProxyAuthenticationSetupEnabled);
                    NotifyOfPropertyChange(() => CanEditProxySettings);
                    NotifyOfPropertyChange(() => ProxyServer);
                    NotifyOfPropertyChange(() => ProxyPort);
                    OnSettingChanged();
                }

                // Outside the change check, so turning the proxy off always forces authentication
                // off as well. When authentication is already off, that setter finds no change and
                // does nothing.
                if (!value) HasProxyAuthentication = false;
            }
        }

        /// <summary>
        /// Raises ProxyUsername and ProxyPassword as well, so their guarded validation is re-run
        /// when authentication is switched.
        /// </summary>
        public bool HasProxyAuthentication
        {
            get => proxySetting.HasProxyAuthentication;

            set
            {
                if (proxySetting.HasProxyAuthentication != value)
                {
                    proxySetting.HasProxyAuthentication = value;
                    proxySetting.Flush();
                    NotifyOfPropertyChange(() => HasProxyAuthentication);
                    NotifyOfPropertyChange(() => ProxyAuthenticationSetupEnabled);
                    NotifyOfPropertyChange(() => ProxyUsername);
                    NotifyOfPropertyChange(() => ProxyPassword);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// Validated only with HasProxyAuthentication as the guard property. ProxyPassword carries
        /// no validator.
        /// </summary>
        [ProxyUsernameValidator(ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = "ErrorMessageProxyUsername", GuardProperty = nameof(HasProxyAuthentication))]
        public string ProxyUsername
        {
            get => proxySetting.ProxyUsername;

            set
            {
                if (proxySetting.ProxyUsername != value)
                {
                    proxySetting.ProxyUsername = value;
                    proxySetting.Flush();
                    NotifyOfPropertyChange(() => ProxyUsername);
                    OnSettingChanged();
                }
            }
        }

        public string ProxyPassword
        {
            get => proxySetting.ProxyPassword;

            set
            {
                if (proxySetting.ProxyPassword != value)
                {
                    proxySetting.ProxyPassword = value;
                    proxySetting.Flush();
                    NotifyOfPropertyChange(() => ProxyPassword);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// Holds the message from the last test, or the prompt text that OnSettingChanged sets.
        /// </summary>
        public string ServerTestResultDesc
        {
            get => serverTestResult;

            set
            {
                if (serverTestResult != value)
                {
                    serverTestResult = value;
                    NotifyOfPropertyChange(() => ServerTestResultDesc);
                }
            }
        }
        
        /// <summary>
        /// Null when the formulated server URL is empty or whitespace, which in turn disables
        /// ReadProxy through CanReadProxy.
        /// </summary>
        public string ServerTestFullPath => string.IsNullOrWhiteSpace(CommunicationService.FormulatedServerUrl(ServerUrl)) ? null : CommunicationService.GetMPSServerAppFullPath(ServerUrl, serverAppPath);

        /// <summary>
        /// Formatted text set by UpdateScheduleNextTime. It is empty until the first lookup.
        /// </summary>
        public string ScheduleNextTime
        {
            get => scheduleNextTime;

            set
            {
                if (scheduleNextTime != value)
                {
                    scheduleNextTime = value;
                    NotifyOfPropertyChange(() => ScheduleNextTime);
                }
            }
        }
        
        /// <summary>
        /// Derived guards like this one have no backing field. Each setter that affects them raises
        /// their change notices by name.
        /// </summary>
        public bool ProxyAuthenticationSetupEnabled => HasProxy && HasProxyAuthentication;
        
        public bool CanEditProxySettings => HasProxy && !IsTestingServer;

        /// <summary>
        /// Only TestServer changes this. Each change re-raises every guard that depends on it,
        /// including CanTestServer by string name.
        /// </summary>
        public bool IsTestingServer
        {
            get => isTestingServer;

            private set
            {
                if (isTestingServer != value)
                {
                    isTestingServer = value;
                    NotifyOfPropertyChange(() => IsTestingServer);
                    NotifyOfPropertyChange(() => CanEditProxySettings);
                    NotifyOfPropertyChange(() => CanEditProxyAuthenticationSettings);
                    NotifyOfPropertyChange("CanTestServer");
                }

            }
        }

        /// <summary>
        /// Under the Caliburn.Micro naming convention, the Can* properties act as guards for the
        /// action methods of the same name, such as TestServer and SaveSettings.
        /// </summary>
        public bool CanTestServer => NoValidationErrors && !IsTestingServer;

        public bool CanSaveSettings => HasUnsavedSettings && NoValidationErrors;

        public bool CanReadProxy => !string.IsNullOrWhiteSpace(ServerTestFullPath);

        public bool CanEditProxyAuthenticationSettings => HasProxyAuthentication && !IsTestingServer;

        /// <summary>
        /// Reloading is offered only when there is something to discard and no test is running.
        /// </summary>
        public bool CanReLoadConfiguration => HasUnsavedSettings && !IsTestingServer;

        /// <summary>
        /// Set only by OnSettingChanged: true after any edit, false after a save or a reload.
        /// </summary>
        public bool HasUnsavedSettings { get; private set; }

        public bool EnableTraceLogging 
        { 
            get => mpsConfiguration.ConfigInstance.Logging.UseTraceLog;
            set
            {
                if (mpsConfiguration.ConfigInstance.Logging.UseTraceLog != value)
                {
                    mpsConfiguration.ConfigInstance.Logging.UseTraceLog = value;
                    NotifyOfPropertyChange(() => EnableTraceLogging);
                    OnSettingChanged();
                }
            }
        }
        public bool EnableFileLogging
        {
            get => mpsConfiguration.ConfigInstance.Logging.UseFileLog;
            set
            {
                if (mpsConfiguration.ConfigInstance.Logging.UseFileLog != value)
                {
                    mpsConfiguration.ConfigInstance.Logging.UseFileLog = value;
                    NotifyOfPropertyChange(() => EnableFileLogging);
                    OnSettingChanged();
                }
            }
        }
        public bool IncludeLogVerbose
        {
            get => mpsConfiguration.ConfigInstance.Logging.IncludeVerbose;
            set
            {
                if (mpsConfiguration.ConfigInstance.Logging.IncludeVerbose != value)
                {
                    mpsConfiguration.ConfigInstance.Logging.IncludeVerbose = value;
                    NotifyOfPropertyChange(() => IncludeLogVerbose);
                    OnSettingChanged();
                }
            }
        }
        public bool DumpDeviceData
        {
            get => mpsConfiguration.ConfigInstance.AgentService.DumpCollectedData;
            set
            {
                if (mpsConfiguration.ConfigInstance.AgentService.DumpCollectedData != value)
                {
                    mpsConfiguration.ConfigInstance.AgentService.DumpCollectedData = value;
                    NotifyOfPropertyChange(() => DumpDeviceData);
                    OnSettingChanged();
                }            
            }
        }

        public bool IsInAdminView
        {
            get => isInAdminView;
            set
            {
                if (isInAdminView != value)
                {
                    isInAdminView = value;
                    NotifyOfPropertyChange(() => IsInAdminView);
                }
            }
        }

        /// <summary>
        /// Range 1–1024 applies to the value stored as MaxLogFileSizeInMb.
        /// </summary>
        [Range(1, 1024, ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = "ErrorMessageMaxLogFileSize")]
        public int MaxLogFileSize
        {
            get => mpsConfiguration.ConfigInstance.Logging.MaxLogFileSizeInMb;
            set
            {
                if (mpsConfiguration.ConfigInstance.Logging.MaxLogFileSizeInMb != value)
                {
                    mpsConfiguration.ConfigInstance.Logging.MaxLogFileSizeInMb = value;
                    NotifyOfPropertyChange(() => MaxLogFileSize);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// Reads true only when refreshing is not already running and the user is registered. The
        /// setter controls only the first part.
        /// </summary>
        public bool CanRefreshSetting
        {
            get => canRefreshSetting && isUserRegistered;
            set
            {
                if (canRefreshSetting != value)
                {
                    canRefreshSetting = value;
                    NotifyOfPropertyChange(() => CanRefreshSetting);
                }
            }
        }
        /// <summary>
        /// Raises CanRefreshSetting and RefreshSettingMessage because both derive from the
        /// registration flag.
        /// </summary>
        public bool IsUserRegistered
        {
            get => isUserRegistered;
            set
            {
                if (isUserRegistered != value)
                {
                    isUserRegistered = value;
                    NotifyOfPropertyChange(() => IsUserRegistered);
                    NotifyOfPropertyChange(() => CanRefreshSetting);
                    NotifyOfPropertyChange(() => RefreshSettingMessage);
                }
            }
        }
        public string RefreshStatus
        {
            get => refreshStatus;
            // Raises a change notice on every assignment, even when the text is unchanged.
            set
            {
                refreshStatus = value;
                NotifyOfPropertyChange(() => RefreshStatus);
            }
        }
        public string RefreshSettingMessage => isUserRegistered ? Strings.UIRefreshSettingMessageText : Strings.UIRefreshSettingDisabledMessageText;

        /// <summary>
        /// Raises the three radio-style Is*Checked properties rather than itself, since the view
        /// binds to those.
        /// </summary>
        public ServiceUpdateType UpdateType
        {
            get => mpsConfiguration.ConfigInstance.AgentService.UpdateType;

            set
            {
                if (mpsConfiguration.ConfigInstance.AgentService.UpdateType != value)
                {
                    mpsConfiguration.ConfigInstance.AgentService.UpdateType = value;
                    NotifyOfPropertyChange(() => IsAutoUpdatesChecked);
                    NotifyOfPropertyChange(() => IsDownloadUpdatesChecked);
                    NotifyOfPropertyChange(() => IsOffUpdatesChecked);
                    OnSettingChanged();
                }
            }
        }

        /// <summary>
        /// Setting false is ignored, so only the option being checked drives UpdateType, and
        /// unchecking the previous one does nothing.
        /// </summary>
        public bool IsAutoUpdatesChecked { get => UpdateType == ServiceUpdateType.Automatic; set { if (value) UpdateType = ServiceUpdateType.Automatic; } }
        public bool IsDownloadUpdatesChecked { get => UpdateType == ServiceUpdateType.Manual; set { if (value) UpdateType = ServiceUpdateType.Manual; } }
        public bool IsOffUpdatesChecked { get => UpdateType == ServiceUpdateType.Off; set { if (value) UpdateType = ServiceUpdateType.Off; } }

        /// <summary>
        /// Resets the result flags under the lock, then runs the test on a thread-pool thread.
        /// Success or failure is written under the same lock so it cannot mix with a new start.
        /// ServerTestUnknown stays false afterwards.
        /// </summary>
        public void TestServer()
        {
            lock (testServerObj)
            {
                IsTestingServer = true;
                ServerTestSucceed = false;
                ServerTestFailed = false;
                ServerTestUnknown = false;
            }

            ThreadPool.QueueUserWorkItem(_ =>
                {
                    events.PublishOnUIThread(new BusyEvent(true, "Test Server Connection..."));

                    // Blocking call made off the UI thread. It uses the current full path,
                    // certificate setting and proxy wrapper, and the message returned becomes
                    // ServerTestResultDesc.
                    bool success = communicationService.TestServerUri(ServerTestFullPath, EnforceCertValidation, proxySetting, out string resultMessage);
                    lock (testServerObj) 
                    {
                        if (success)
                        {
                            ServerTestSucceed = true;
                        }
                        else
                        {
                            ServerTestFailed = true;
                        }
                        // Clearing this re-enables the Test button and the proxy editing guards.
                        IsTestingServer = false;
                        events.PublishOnUIThread(new BusyEvent(false, "Please Wait..."));
                        ServerTestResultDesc = resultMessage;
                    }
                }
            );
        }
        
        /// <summary>
        /// Order matters: persist, record the test result, mark everything saved, push to the MFP
        /// client if one applies, ask about restarting, then signal setup completion. Any exception
        /// ends the sequence with an error box, and if SaveConfiguration itself throws,
        /// HasUnsavedSettings stays true.
        /// </summary>
        public void SaveSettings() 
        {
            Logger.Log("[CommunicationViewModel] (SaveSettings) The user '{0}' is attempting to modify the Agent configuration.", Environment.UserName);

            try
            {
                mpsConfiguration.ConfigInstance.SaveConfiguration();

                // The result of the last connection test, read before the reset below clears it.
                bool connectionTestSucceeded = CanPingServer();

                // Marks settings saved. As a side effect it resets ServerTestSucceed to false,
                // which is why the test result is read first.
                OnSettingChanged(true);

                MfpClientIntegration mfpClientIntegration = new MfpClientIntegration();

                // The MFP push runs only when the client is installed, a registration is loaded or
                // can be loaded, and that registration is not a blueprint.
                if (mfpClientIntegration.IsMfpClientInstalled
                    && (agentRegistration.IsRegistered || agentRegistration.TryLoadRegistration())
                    && !agentRegistration.IsBlueprint)
                {
                    bool mfpConfigChanged = false;
                    IList<Api> apis = null;
                    // A failure to fetch the public APIs is logged and only skips the push. The
                    // save and the restart prompt still go ahead.
                    try
                    {
                        apis = agentRegistration.GetPublicApis(true);
                    }
                    catch
                    {
                        Logger.Log("[CommunicationViewModel.SaveSettings] GetPublicApis() failed. Skip pushing configuration to iMFP.");
                    }
                    
                    if (apis != null)
                    {
                        mfpClientIntegration.PushConfiguration(mpsConfiguration.ConfigInstance.Communication, apis, out mfpConfigChanged);
                    }
                    
                    // The MFP service restarts only when PushConfiguration reports a change. It
                    // runs on a background task so the dialog that follows is not delayed, and its
                    // failures are only logged.
                    if (mfpConfigChanged)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                Logger.Log("[CommunicationViewModel.SaveSettings] Restarting {0}", mfpClientIntegration.MfpServiceName);
                                CommunicationService.RestartService(mfpClientIntegration.MfpServiceName);
                            }
                            catch (Exception e)
                            {
                                Logger.Log("[CommunicationViewModel.SaveSettings] Failed to restart {0}, exception:{1}", mfpClientIntegration.MfpServiceName, e.Message);
                            }
                        });
                    }
                }

                // The agent service restarts only when the user answers Yes. Yes is also the
                // default button.
                if (messageBox.ShowMessage(Strings.RestartServiceText, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    StartRestartMPSService();
                }

                // During initial setup, ConfigurationDoneEvent carries the test result captured
                // before the reset, so a test passed before saving is reported as passed.
                if (InInitialSetup)
                    events.PublishOnUIThread(new ConfigurationDoneEvent() { ConnectionTestSucceeded = connectionTestSucceeded } );
            }
            catch (Exception exception)
            {
                string message = String.Format(CultureInfo.CurrentUICulture, "An error occurred while saving configuration. {0}", exception.Message);
                Logger.LogError(exception, "[CommunicationViewModel] (SaveCommunicationSetting) has error");
                messageBox.ShowMessage(message, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Discards unsaved edits by reloading from storage. A failed load leaves the in-memory
        /// instance as it is, and the rebuild below still runs.
        /// </summary>
        public void ReLoadConfiguration()
        {
            try
            {
                mpsConfiguration.ConfigInstance.LoadConfiguration();
            }
            catch
            {
                // Configuration does not exist.  Just ignore, and reset to default.
            }
            // Clearing the cache and replacing the proxy wrapper makes every getter read the
            // reloaded values. Refresh then re-raises all bindings.
            serverUrl = null;
            proxySetting = new ProxySetting(mpsConfiguration.ConfigInstance);
            // Marks everything saved and resets the test state, so CanSaveSettings and
            // CanReLoadConfiguration turn false.
            OnSettingChanged(true);
            Refresh();
        }

        public void RestartMPSService()
        {
            StartRestartMPSService();
        }

        /// <summary>
        /// This local shadows the field. The values come from GetDefaultProxySetting for the
        /// current test path and are then applied through the public setters.
        /// </summary>
        public void ReadProxy()
        {
            ProxySetting proxySetting = communicationService.GetDefaultProxySetting(ServerTestFullPath);

            // Each setter writes into the field's wrapper, flushes, and marks settings unsaved
            // only when the value actually changes. HasProxy goes first, so turning it off also
            // clears authentication.
            HasProxy = proxySetting.HasProxy;
            HasProxyAuthentication = proxySetting.HasProxyAuthentication;
            ProxyServer = proxySetting.ProxyServer;
            // An unset detected port becomes 8080, matching the ProxyPort getter.
            ProxyPort = proxySetting.ProxyPort ?? 8080;
            ProxyUsername = proxySetting.ProxyUsername;
            ProxyPassword = proxySetting.ProxyPassword;
        }

        /// <summary>
        /// Runs the refresh on a thread-pool thread. On success it also reloads the next polling
        /// time. On failure the status shows the service's error message. The button is re-enabled
        /// in both cases.
        /// </summary>
        public void RefreshConfiguration()
        {
            // Disable the Refresh Setting button while configuration refresh is in progress
            CanRefreshSetting = false;
            RefreshStatus = Strings.UIRefreshingSettingText;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (communicationService.RefreshConfiguration(out string errorMessage))
                {
                    RefreshStatus = Strings.RefreshSettingSucceedText;
                    UpdateScheduleNextTime();
                }
                else
                {
                    RefreshStatus = $"{Strings.RefreshSettingFailureText}, {errorMessage}";
                }
                // Re-enable the Refresh Setting button once configuration refresh completes
                CanRefreshSetting = true;
            });
        }

        /// <summary>
        /// Index 2 is treated as the admin tab. Entering it starts a schedule lookup off the UI
        /// thread, and leaving it only clears IsInAdminView.
        /// </summary>
        public void OnTabItemChanged(int selectedIndex)
        {
            IsInAdminView = (selectedIndex == 2);
            if (IsInAdminView)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    UpdateScheduleNextTime();
                });
            }
        }

        /// <summary>
        /// Clears the refresh status and leaves the admin view. The admin flag change raises a
        /// notice only if it was set.
        /// </summary>
        public void ResetUI()
        {
            RefreshStatus = "";
            IsInAdminView = false;
        }

        string FormulatedStoredServerUrl(string uri)
        {
            return (uri ?? "").Replace("https://", "").Replace(serverAppPath, "");          
        }
        
        /// <summary>
        /// Called after every edit with the default false, and with true after a save or a reload.
        /// Either way the old test result no longer matches the settings, so the status returns to
        /// unknown and the Test prompt is shown.
        /// </summary>
        void OnSettingChanged(bool allSaved = false)
        {
            HasUnsavedSettings = !allSaved;
            ServerTestSucceed = false;
            ServerTestUnknown = true;
            ServerTestFailed = false;
            ServerTestResultDesc = "Press 'Test' to test the connection to this server.";

            // Re-raises the action guards, since their inputs (unsaved flag, validation errors,
            // test path) may have changed.
            NotifyOfPropertyChange(() => CanTestServer);
            NotifyOfPropertyChange(() => CanReadProxy);
            NotifyOfPropertyChange(() => CanSaveSettings);
            NotifyOfPropertyChange(() => CanReLoadConfiguration);
        }

        /// <summary>
        /// A second request queued while a restart is running returns at once without restarting
        /// anything or showing a message. The result is shown on the UI thread, and the flag is
        /// released afterwards.
        /// </summary>
        void StartRestartMPSService(params string[] additionalServices)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (Interlocked.CompareExchange(ref restartMPSServiceInProgress, 1, 0) != 0)
                    return;

                try
                {
                    communicationService.RestartMPSService();
                    // Extra services restart after the agent service, in the order given. If any
                    // of them throws, the rest are skipped and the failure message is shown.
                    foreach (string serviceName in additionalServices)
                    {
                        CommunicationService.RestartService(serviceName);
                    }
                    Execute.OnUIThread(() => { messageBox.ShowMessage($"{BrandingHelper.AgentServiceName} {Strings.MPSServiceRestartedMessageText}", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK); });
                }
                catch (Exception)
                {
                    Execute.OnUIThread(() => { messageBox.ShowMessage($"{Strings.MPSServiceRestartFailedMessageText} {BrandingHelper.AgentServiceName}.", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK); });
                }

                Interlocked.Exchange(ref restartMPSServiceInProgress, 0);
            });
        }

        /// <summary>
        /// Runs on thread-pool threads. Overlapping calls return at once through the flag. Any
        /// exception is swallowed and leaves the previous text in place.
        /// </summary>
        void UpdateScheduleNextTime()
        {
            if (Interlocked.CompareExchange(ref updateScheduleNextTimeInProgress, 1, 0) != 0)
                return;

            try
            {
                var scheduleNextTime = communicationService.GetNextConfigPollingTime();

                // MinValue or MaxValue from the service shows as the schedule being disabled. Any
                // other time is formatted with the culture's "F" full date and time pattern.
                if (scheduleNextTime == DateTime.MinValue || scheduleNextTime == DateTime.MaxValue)
                {
                    ScheduleNextTime = Strings.UIScheduleDisabledText;
                }
                else
                {
                    ScheduleNextTime = string.Format(Strings.UIScheduleNextTimeText, scheduleNextTime.ToString("F"));
                }
            }
            catch
            {
            }

            Interlocked.Exchange(ref updateScheduleNextTimeInProgress, 0);
        }

        /// <summary>
        /// Returns the last test outcome. It is false again after any setting change, a save or a
        /// reload.
        /// </summary>
        public bool CanPingServer()
        {
            return ServerTestSucceed;
        }

        /// <summary>
        /// Pending edits are saved first, which runs the full SaveSettings flow including the
        /// restart prompt. Only then is the user marked registered, which enables refreshing.
        /// </summary>
        public void Handle(RegisterEvent message)
        {
            if (HasUnsavedSettings)
            {
                SaveSettings();
            }
            
            IsUserRegistered = true;
        }
    }
}
