/*
 * Backs the monitor's main window. It shows the state of the agent's Windows service and the
 * status the agent reports, and offers restart, configuration, update and about actions. The
 * constructor builds an MPSService watcher and an MPSServiceAgent poller from the injected monitor
 * service, then Init subscribes to their change events and runs the service handler once. Service
 * changes drive agent polling: a Running service starts agent status updates, while another state
 * or an error stops them. Agent changes set AgentStatus, whose setter announces the properties
 * derived from it, so the bindings re-read those getters.
 */
using Caliburn.Micro;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Models;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Data;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.ViewModels
{
    /// <summary>
    /// The Main ViewModel.
    /// </summary>
    [Export(typeof(IShell))]
    internal sealed class MainViewModel : Screen, IShell, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Created on the first read of TasksHistories and kept after that. Later reads refill
        /// _histories in place and refresh this view, so the binding always holds the same view
        /// object.
        /// </summary>
        private ListCollectionView _view;
        /// <summary>
        /// A flat list of every task's history entries. The view wraps this list, so it is cleared
        /// and refilled rather than replaced.
        /// </summary>
        private List<TaskExecutionHistory> _histories = new List<TaskExecutionHistory>();

        /// <summary>
        /// Polls the agent for its status. OnMPSServiceStatusChanged and RestartMPSService start
        /// and stop it, and it raises AgentStatusChanged.
        /// </summary>
        private MPSServiceAgent mpsAgent;
        /// <summary>
        /// Watches the Windows service and raises ServiceControllerStatusChanged. It also performs
        /// the restart when the user is an admin.
        /// </summary>
        private MPSService mpsService;
        private IMonitorService monitorService;
        private IMessageBox messageBox;
        private IWindowManager windowManager;
        private AboutViewModel aboutViewModel;

        /// <summary>
        /// Display text for the service state. It reads "Unknown" only until Init replaces it.
        /// </summary>
        private string serviceStatus = "Unknown";
        private string statusText = "";
        private string communicationStatus = "";
        /// <summary>
        /// The last status received from the agent. It is null before the first status, after an
        /// agent error, while the service is not Running, and during a restart, and each derived
        /// getter then returns empty text, false or the disabled schedule text.
        /// </summary>
        private AgentStatus agentStatus = null;

        /// <summary>
        /// Exported to MEF as IShell, with its three services imported. Init runs inside the
        /// constructor, so event subscriptions and the first status refresh happen during
        /// construction.
        /// </summary>
        [ImportingConstructor]
        public MainViewModel(IMonitorService monitorService, IMessageBox messageBox, IWindowManager windowManager)
        {
            this.messageBox = messageBox;
            this.windowManager = windowManager;

            this.monitorService = monitorService;
            this.mpsService = new MPSService(monitorService);
            this.mpsAgent = new MPSServiceAgent(monitorService);
            this.aboutViewModel = new AboutViewModel();

            this.Init();
        }

        public string MPSStatus
        {
            get
            {
                return this.serviceStatus;
            }
            set
            {
                // Only a real change is stored and announced, so a repeated status text causes no
                // binding update.
                if (this.serviceStatus != value)
                {
                    this.serviceStatus = value;
                    this.NotifyOfPropertyChange(() => this.MPSStatus);
                }
            }
        }

        public string CommunicationStatus
        {
            get
            {
                // The restart and Stopped cases override the stored text, so an agent message left
                // in communicationStatus is not shown then. Restart is checked first, so its
                // message wins even while the service reads Stopped.
                if (this.IsRestartingMPSService)
                    return Strings.UICommuicationStatusOnRestaringMPS;

                if (this.mpsService.ServiceStatus.Equals(ServiceControllerStatus.Stopped))
                    return Strings.UICommuicationStatusOnStopped;
                return this.communicationStatus;
            }
            set
            {
                if (this.communicationStatus != value)
                {
                    this.communicationStatus = value;
                    this.NotifyOfPropertyChange(() => this.CommunicationStatus);
                }
            }
        }

        public string Registrar
        {
            get
            {
                // Holds the agent name from the last status, or empty text when there is none.
                if (this.agentStatus != null)
                {
                    return this.agentStatus.AgentName;
                }

                return "";
            }
        }

        public string AgentState
        {
            get
            {
                // The status and its AgentInfo are checked separately, and either one being null
                // gives empty text. The network getters below repeat this guard.
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }
                
                return this.agentStatus.AgentInfo.AgentState;
            }
        }

        public string AgentVersion
        {
            get
            {
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }

                return this.agentStatus.AgentInfo.AgentVersion;
            }
        }

        public string RulesVersion
        {
            get
            {
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }

                return this.agentStatus.AgentInfo.AgentRulesVersion;
            }
        }

        public string Hostname
        {
            get
            {
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }

                return this.agentStatus.AgentInfo.NetworkHostName;
            }
        }

        public string IPAddress
        {
            get
            {
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }

                return this.agentStatus.AgentInfo.IPv4Address;
            }
        }

        public string SubnetMask
        {
            get
            {
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }

                return this.agentStatus.AgentInfo.IPv4SubnetMask;
            }
        }

        public string GateWay 
        {
            get
            {
                if (this.agentStatus == null || this.agentStatus.AgentInfo == null)
                {
                    return "";
                }

                return this.agentStatus.AgentInfo.IPv4Gateway;
            }
        }

        /// <summary>
        /// Each Task...Time getter looks up its task's next run by task type name.
        /// GetNextScheduleDisplayTime decides how missing, MinValue and MaxValue entries are shown.
        /// </summary>
        public string TaskConfigPollingTime 
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalConfigurationPolling");
            }
        }

        public string TaskHealthReportTime
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalHealthReport");
            }
        }

        public string TaskDiscoveryTime 
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalDiscovery");
            }
        }

        public string TaskStatusTime
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalStatus");
            }
        }

        public string TaskSuppliesTime
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalSupplies");
            }
        }

        public string TaskUsageTime 
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalUsage");
            }
        }

        public string TaskOfflinePostingTime
        {
            get
            {
                return this.GetNextScheduleDisplayTime("ExternalOfflinePosting");
            }
        }
 
        public bool IsUpdateAvailable
        {
            get 
            {
                // Without a status no update is offered, so the update notice stays hidden until
                // the agent reports one.
                if (this.agentStatus == null)
                {
                    return false;
                }
                
                return this.agentStatus.IsUpdateAvailable; 
            }
        }

        public string UpdateText
        {
            get
            {
                if (this.agentStatus == null)
                {
                    return "";
                }
                
                // Inserts the latest agent version into the localized update text. No format
                // provider is passed, so the current culture applies.
                return string.Format(Strings.UILableUpdateText, this.agentStatus.LatestAgentVersion);
            }
        }

        public AgentStatus AgentStatus
        {
            get
            {
                return this.agentStatus;
            }
            set
            {
                // An assignment equal to the current value changes nothing and raises no notices.
                if (this.agentStatus == value)
                {
                    return;
                }

                this.agentStatus = value;
                // Each getter that reads agentStatus must be announced here, or its binding keeps
                // its old value after a new status arrives.
                this.NotifyOfPropertyChange(() => this.Registrar);
                this.NotifyOfPropertyChange(() => this.AgentState);
                this.NotifyOfPropertyChange(() => this.AgentVersion);
                this.NotifyOfPropertyChange(() => this.RulesVersion);
                this.NotifyOfPropertyChange(() => this.Hostname);
                this.NotifyOfPropertyChange(() => this.IPAddress);
                this.NotifyOfPropertyChange(() => this.SubnetMask);
                this.NotifyOfPropertyChange(() => this.GateWay);

                this.NotifyOfPropertyChange(() => this.TaskUsageTime);
                this.NotifyOfPropertyChange(() => this.TaskStatusTime);
                this.NotifyOfPropertyChange(() => this.TaskSuppliesTime);
                this.NotifyOfPropertyChange(() => this.TaskDiscoveryTime);
                this.NotifyOfPropertyChange(() => this.TaskHealthReportTime);
                this.NotifyOfPropertyChange(() => this.TaskConfigPollingTime);
                this.NotifyOfPropertyChange(() => this.TaskOfflinePostingTime);

                this.NotifyOfPropertyChange(() => this.HistoriesCount);
                this.NotifyOfPropertyChange(() => this.HasTasksExecutionHistory);
                // Announcing TasksHistories makes the binding call the getter again, and that call
                // is what refills and refreshes the history list.
                this.NotifyOfPropertyChange(() => this.TasksHistories);

                this.NotifyOfPropertyChange(() => this.IsUpdateAvailable);
                this.NotifyOfPropertyChange(() => this.UpdateText);
                // CanApplyUpdate is announced as well, since it depends on agentStatus being
                // present and on its CanManualUpdate flag.
                this.NotifyOfPropertyChange(() => this.CanApplyUpdate);
            }
        }

        #region Properties


        /// <summary>
        /// Gets a value indicating whether this instance can restart MPS service.
        /// </summary>
        public bool CanRestartMPSService
        {
            get
            {
                // Restart is offered only when the service state is known and steady, Running or
                // Stopped, and no restart is already under way. The service state is read directly,
                // because MPSStatus holds display text.
                if (this.mpsService.HasError == false 
                    && this.IsRestartingMPSService == false
                    && ( this.mpsService.ServiceStatus.Equals(ServiceControllerStatus.Running)
                        || this.mpsService.ServiceStatus.Equals(ServiceControllerStatus.Stopped)))
                {
                    return true;
                }
                
                return false;
            }
        }

        /// <summary>
        /// Whether it can start config UI
        /// </summary>
        public bool CanStartConfigUI
        {
            get { return Helper.Utils.CanRunConfigurationUI; } 
        }

        public string MPSServiceMenuItemText
        {
            get
            {
                // Fills the localized menu text with the short product name.
                // OnMPSServiceStatusChanged announces it on each service change.
                return string.Format(CultureInfo.CurrentUICulture, Strings.UIMenuItemRestartMPSText, BrandingHelper.ProductShortName);
            }
        }

        public string MenuItemStartConfigUIText
        {
            get
            {
                return string.Format(CultureInfo.CurrentUICulture, Strings.UIMenuItemStartConfigUIText, BrandingHelper.ProductShortName);
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is restarting MPS service].
        /// </summary>
        public bool IsRestartingMPSService
        {
            get
            {
                // Read from the service watcher and not stored here, so OnMPSServiceStatusChanged
                // has to announce it again.
                return this.mpsService.IsRestartingMPSService;
            }
        }

        public bool IsAgentRunning
        {
            get
            {
                // True only when neither the watcher nor the poller has an error and the service
                // reads Running. Both change handlers announce it.
                if (this.mpsService.HasError == false 
                    && this.mpsService.ServiceStatus.Equals(ServiceControllerStatus.Running)
                    && this.mpsAgent.HasError == false)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Property for Status text property for UI.
        /// </summary>
        public string StatusText
        {
            get
            {
                return this.statusText;

            }

            set
            {
                if (this.statusText != value)
                {
                    this.statusText = value;
                    this.NotifyOfPropertyChange(() => this.StatusText);
                }
            }
        }

        public ListCollectionView TasksHistories
        {
            get
            {
                // Each read rebuilds the flat list from the status's per-task histories, taking
                // the dictionary values in their enumeration order. With no status the list is
                // emptied and any existing view is refreshed.
                if (this.agentStatus != null)
                {
                    // Refresh on every refill once the view exists, because the list is changed
                    // in place and the view does not see those changes by itself.
                    bool refresh = _view != null;
             
                    _histories.Clear();
                    foreach (var item in this.agentStatus.TaskExecutionHistories.SelectMany(kvp => { return kvp.Value; }))
                    {
                        _histories.Add(item);
                    }

                    if (refresh && _view != null)
                    {
                        _view.Refresh();
                    }
                }
                else
                {
                    _histories.Clear();
                    if (_view != null)
                    {
                        _view.Refresh();
                    }
                }

                
                // On the first read the view is built after the list is filled and groups entries
                // by their TaskName property. Building it once keeps the grouping and the binding
                // attached to the same list.
                if (_view == null)
                {
                    
                    _view = new ListCollectionView(_histories);
                    _view.GroupDescriptions.Add(new PropertyGroupDescription("TaskName"));
                }
                
                return _view;
            }
        }

        public IEnumerable<TaskExecutionHistory> ConfigPollingHistory
        {
            get
            {
                if (this.agentStatus != null)
                {
                    // Looks up the entry by its task type name. With no status an empty array is
                    // returned instead.
                    return this.agentStatus.TaskExecutionHistories["ExternalConfigurationPolling"];
                }
                
                return new TaskExecutionHistory[] { };
            }
        }

        public IEnumerable<TaskExecutionHistory> DiscoveryHistory
        {
            get
            {
                if (this.agentStatus != null)
                {
                    return this.agentStatus.TaskExecutionHistories["ExternalDiscovery"];
                }

                return new TaskExecutionHistory[] { };
            }
        }

        public string HistoriesCount
        {
            get
            {
                if (this.agentStatus != null)
                {
                    // Counts the task entries in the history dictionary, not the individual
                    // records. For example, two tasks with five records each give "2". With no
                    // status the text is empty.
                    return this.agentStatus.TaskExecutionHistories.Count.ToString();
                }

                return "";
            }
        }

        public bool HasTasksExecutionHistory
        {
            get
            {
                return (this.agentStatus != null && this.agentStatus.TaskExecutionHistories.Count > 0);
            }
        }

        public bool CanApplyUpdate
        {
            get 
            {
                // An update is offered only while the poller has not yet applied one, a status
                // exists, and the agent allows manual updates. ApplyUpdate announces this property
                // again, so the command disables after use.
                return this.mpsAgent.UpdateApplied == false && this.agentStatus != null && this.agentStatus.CanManualUpdate; 
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init()
        {
            this.DisplayName = BrandingHelper.GetBrandedName(Strings.ApplicationTitle);
            // The handlers are attached before status updates are enabled and before the direct
            // call below.
            this.mpsService.ServiceControllerStatusChanged += new EventHandler(this.OnMPSServiceStatusChanged);
            this.mpsService.EnableStatusUpdate(true);

            this.mpsAgent.AgentStatusChanged += new EventHandler(this.OnMPSAgentStatusChanged);

            // to kick off first time refresh
            MPSStatus = this.mpsService.ServiceStatus.ToString();
            // Calling the handler directly applies the current service state at startup instead of
            // waiting for a change event. It also replaces the raw enum name set just above with
            // the localized description and starts or stops agent polling.
            this.OnMPSServiceStatusChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Restarts the agent service.
        /// </summary>
        public void RestartMPSService()
        {
            // Polling stops and the agent data is cleared first, so the window shows no stale
            // agent values while the service restarts.
            this.mpsAgent.StopAgentStatusUpdate();

            this.AgentStatus = null;
            this.StatusText = string.Format(CultureInfo.InvariantCulture, Strings.MPSServiceRestartingMessageText, BrandingHelper.AgentServiceName);
            // The restart runs on a thread-pool thread, so this method returns at once. StatusText
            // is set from that thread, and polling resumes there whatever the result.
            ThreadPool.QueueUserWorkItem(obj => 
            {
                // Starts as -1, and only a return of 0 counts as success below.
                int ret = -1;

                // Admins restart the service through the watcher. Other users go through the
                // monitor service's elevation path. In both cases a return of 0 is treated as
                // success.
                if (this.monitorService.IsUserAnAdmin)
                {
                    ret = this.mpsService.RestartMPSService();
                }
                else
                {
                    ret = this.monitorService.RestartMPSServiceByElevation();
                }
                
                string status = ret == 0 ? Strings.MPSServiceRestartedMessageText 
                                    : Strings.MPSServiceRestartedErrorMessageText;

                this.StatusText = string.Format(CultureInfo.InvariantCulture, "{0} {1}", BrandingHelper.AgentServiceName, status);
                this.mpsAgent.StartAgentStatusUpdate();
            });
        }

        /// <summary>
        /// Starts the configuration UI.
        /// </summary>
        public void StartConfigUI()
        {
            Helper.Utils.StartConfigurationUI();
        }

        public void ApplyUpdate()
        {
            // Hands the update to the poller. The notice that follows re-reads CanApplyUpdate,
            // which now sees UpdateApplied.
            this.mpsAgent.ApplyAgentUpdate();
            this.NotifyOfPropertyChange(() => this.CanApplyUpdate);
        }

        /// <summary>
        /// Exits the monitor.
        /// </summary>
        public void Exit()
        {
            this.TryClose();
        }

        /// <summary>
        /// Show about dialog
        /// </summary>
        public void About()
        {
            // The name is re-read only while it is unset or still the not-registered placeholder.
            // A registration made after the first opening therefore shows the next time the dialog
            // opens.
            this.aboutViewModel.UpdateCustomerName();
            this.windowManager.ShowDialog(this.aboutViewModel);
        }
        #endregion

        #region mps agent events handler

        private void OnMPSAgentStatusChanged(object sender, EventArgs e)
        {
            // On an agent error, the error text replaces the communication status and the agent
            // data is cleared. Otherwise both come from the poller. IsAgentRunning is announced
            // because it reads the poller's HasError.
            if (this.mpsAgent.HasError)
            {
                this.CommunicationStatus = this.mpsAgent.ErrorMessage;
                this.AgentStatus = null;
            }
            else
            {
                this.CommunicationStatus = this.mpsAgent.CommunicationStatus;
                this.AgentStatus = this.mpsAgent.AgentStatus;
            }

            this.NotifyOfPropertyChange(() => this.IsAgentRunning);
        }

        #endregion

        #region Service event handler

        /// <summary>
        /// Event handler for service status changed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMPSServiceStatusChanged(object sender, EventArgs e)
        {
            // On a watcher error its message becomes the status text and agent polling stops. The
            // agent status is not cleared on this path.
            if (this.mpsService.HasError)
            {
                this.MPSStatus = this.mpsService.ErrorMessage;

                this.mpsAgent.StopAgentStatusUpdate();
            }
            else
            {
                ServiceControllerStatus status = this.mpsService.ServiceStatus;
                this.MPSStatus = this.GetDescriptionOfStatus(status);

                // Only Running starts polling. Pending states and Stopped stop it and clear the
                // agent data.
                if (status == ServiceControllerStatus.Running)
                {
                    this.mpsAgent.StartAgentStatusUpdate();
                }
                else
                {
                    this.mpsAgent.StopAgentStatusUpdate();
                    this.AgentStatus = null;
                }
            }

            // These getters read the watcher directly, so they are announced after every service
            // change. CommunicationStatus is among them because it depends on the restart and
            // Stopped states.
            this.NotifyOfPropertyChange(() => this.IsRestartingMPSService);
            this.NotifyOfPropertyChange(() => this.CanRestartMPSService);
            this.NotifyOfPropertyChange(() => this.CommunicationStatus);
            this.NotifyOfPropertyChange(() => this.MPSServiceMenuItemText);
            this.NotifyOfPropertyChange(() => this.IsAgentRunning);
        }

        /// <summary>
        /// Generate display string for service status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private string GetDescriptionOfStatus(ServiceControllerStatus status)
        {
            string ret = "";

            // Paused, PausePending and ContinuePending have no case here, so they display as empty
            // text.
            switch (status)
            {
                case ServiceControllerStatus.Running:
                    ret = Strings.UISerivceStatusRunningText;
                    break;
                case ServiceControllerStatus.StartPending:
                    ret = Strings.UISerivceStatusStartPendingText;
                    break;
                case ServiceControllerStatus.Stopped:
                    ret = Strings.UISerivceStatusStoppedText;
                    break;
                case ServiceControllerStatus.StopPending:
                    ret = Strings.UISerivceStatusStoppendingText;
                    break;
                default:
                    break;
            }

            return ret;
        }

        #endregion

        /// <summary>
        /// Removes the task prefix.
        /// </summary>
        /// <param name="taskName">Name of the task.</param>
        /// <returns></returns>
        private string RemoveTaskPrefix(string taskName)
        {
            string ret = taskName;
            
            // The check ignores case: "ExternalDiscovery" gives "Discovery" and "externalUsage"
            // gives "Usage". Other names are returned unchanged.
            if (taskName.StartsWith("External", System.StringComparison.OrdinalIgnoreCase))
            {
                ret = taskName.Substring("External".Length);
            }
            
            return ret;
        }

        /// <summary>
        /// Gets the next name of the schedule display.
        /// </summary>
        /// <param name="scheduleType">Type of the schedule, given as the task type name.</param>
        /// <returns></returns>
        private string GetNextScheduleDisplayTime(string scheduleType)
        {
            // No status, an empty schedule table, or no entry for the type all show as disabled.
            // For an entry that is found, MinValue means disabled, MaxValue means no schedule is
            // available, and any other time uses the current culture's full date and long time
            // pattern "F".
            if (this.agentStatus != null && this.agentStatus.TaskSchedules.Count > 0)
            {
                DateTime t = DateTime.MinValue;
                if (this.agentStatus.TaskSchedules.TryGetValue(scheduleType, out t))
                {
                    if (t.Equals(DateTime.MinValue))
                    {
                        return Strings.UIScheduleDisabledText;  // disable
                    }
                    else if (t.Equals(DateTime.MaxValue))
                    {
                        return Strings.UIScheduleNoneText;  // not available
                    }
                    else
                    {
                        return t.ToString("F");
                    }
                }
                return Strings.UIScheduleDisabledText;  // disable
            }

            return Strings.UIScheduleDisabledText;  // disable
        }

        #region IDisposable support

        public void AgentStatusUpdateCallback(AgentStatus status)
        {
            // The agent name is read before the assignment, so status must not be null here.
            // Assigning through the AgentStatus property announces every derived property.
            Logger.Log(string.Format("[MainViewModel](AgentStatusUpdateCallback) {0}", status.AgentName));
            this.AgentStatus = status;
        }

        public void Dispose()
        {
            // Disposes the poller and then the service watcher, which are the two objects built in
            // the constructor.
            this.mpsAgent.Dispose();
            this.mpsService.Dispose();
        }
        #endregion
    }
}
