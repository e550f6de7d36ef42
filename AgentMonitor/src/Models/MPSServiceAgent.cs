/*
 * Keeps the latest AgentStatus from the agent's status service and raises AgentStatusChanged after
 * each poll. A 5-second timer, started by StartAgentStatusUpdate, gets a proxy from
 * IMonitorService, reads the status and closes the proxy through WCFChannel. A failed poll sets
 * HasError, ErrorMessage and a "Faulted" communication status instead of throwing. The service can
 * also push a status through AgentStatusUpdateCallback.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper;
using Timer = System.Timers.Timer;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Models
{
    sealed class MPSServiceAgent : IDisposable
    {
        /// <summary>
        /// Non-zero while a poll runs, so overlapping timer ticks skip their poll.
        /// </summary>
        long readingServiceStatus;
        IMonitorService monitorService = null;
        Timer monitorTimer;

        public MPSServiceAgent(IMonitorService monitorService)
        {
            this.monitorService = monitorService;
            monitorTimer = new Timer(TimeSpan.FromSeconds(5).TotalMilliseconds);
            monitorTimer.Elapsed += (obj, e) => UpdateAgentStatus();
        }

        public event EventHandler AgentStatusChanged;
        public string CommunicationStatus { get; private set; }
        public AgentStatus AgentStatus { get; private set; }

        bool IsReadingServiceStatus
        {
            get
            {
                return Interlocked.Read(ref readingServiceStatus) != 0;
            }
        }
        public bool HasError { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// False after a failed poll, and false before any status has been read, including after
        /// StopAgentStatusUpdate clears AgentStatus.
        /// </summary>
        public bool IsHealthy
        {
            get
            {
                if (HasError)
                    return false;

                if (AgentStatus == null)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Set by ApplyAgentUpdate and cleared by the next poll, whether that poll succeeds or
        /// fails.
        /// </summary>
        public bool UpdateApplied { get; set; }

        public void StartAgentStatusUpdate()
        {
            // Only a call made while the timer is stopped polls immediately; repeat calls while
            // the timer runs do nothing.
            if (!monitorTimer.Enabled)
            {
                monitorTimer.Enabled = true;

                // First update
                this.UpdateAgentStatus();
            }
        }

        /// <summary>
        /// Clears the status so that IsHealthy reads false until polling starts again.
        /// </summary>
        public void StopAgentStatusUpdate()
        {
            monitorTimer.Enabled = false;
            HasError = false;
            CommunicationStatus = "";
            AgentStatus = null;
        }

        public void ApplyAgentUpdate()
        {
            UpdateApplied = true;
            try
            {
                IAgentStatusService iAgentStatus = this.monitorService.GetAgentStatusServiceProxy();
                using (WCFChannel.AsDisposable(iAgentStatus))
                {
                    // Passes the session id of the current process. Any exception from getting the
                    // proxy or from the call is swallowed, leaving UpdateApplied true until the
                    // next poll.
                    iAgentStatus.ApplyLatestUpdate(Process.GetCurrentProcess().SessionId);
                }
            }
            catch { }
        }

        public void UpdateAgentStatus()
        {
            // Both checks need the flag to be 0, but only the CompareExchange makes entry
            // exclusive.
            if (!IsReadingServiceStatus && Interlocked.CompareExchange(ref readingServiceStatus, 1, 0) == 0)
            {

                try
                {
                    IAgentStatusService iAgentStatus = this.monitorService.GetAgentStatusServiceProxy();
                    // A null proxy leaves the previous status and error fields as they were, yet
                    // the change event still fires below.
                    if (iAgentStatus != null)
                    {
                        using (WCFChannel.AsDisposable(iAgentStatus))
                        {
                            this.AgentStatus = iAgentStatus.GetAgentStatus();
                            this.CommunicationStatus = "Open";
                            this.HasError = false;
                            this.ErrorMessage = "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.HasError = true;
                    ErrorMessage = ex.Message;
                    this.CommunicationStatus = "Faulted";
                }
                finally
                {
                    UpdateApplied = false;
                    Interlocked.Decrement(ref readingServiceStatus);
                }

                // Raised after every poll that ran, whether it succeeded or failed.
                this.OnAgentStatusChanged();
            }
        }

        void OnAgentStatusChanged()
        {
            AgentStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        #region DUPLEX Callback Methods

        /// <summary>
        /// Replaces the status with the one pushed by the service and raises the event at once,
        /// leaving HasError and the polling flag untouched.
        /// </summary>
        public void AgentStatusUpdateCallback(AgentStatus status)
        {
            Logger.Log($"[MPSServiceAgent](AgentStatusUpdateCallback) {status.AgentName}");

            AgentStatus = status;
            OnAgentStatusChanged();
        }

        #endregion

        #region IDisposable Members

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            monitorTimer.Close();
        }

        #endregion
    }
}
