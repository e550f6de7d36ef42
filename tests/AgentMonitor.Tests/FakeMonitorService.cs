// Test double of the monitor's SCM/WCF access (IMonitorService) and of the agent's status channel.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts;

namespace AgentMonitor.Tests
{
    /// <summary>
    /// Public mutable fields configure the fake, and tests change them between calls on the same
    /// instance.
    /// </summary>
    internal sealed class FakeMonitorService : IMonitorService
    {
        /// <summary>
        /// Reported for any service name; Running unless a test sets otherwise.
        /// </summary>
        public ServiceControllerStatus Status = ServiceControllerStatus.Running;
        /// <summary>
        /// Invoked on every GetAgentStatus through any channel; by default it returns null.
        /// </summary>
        public Func<AgentStatus> GetStatus = () => null;
        /// <summary>
        /// When set, the start or stop is recorded first and then this exception is thrown, so a
        /// failed attempt still appears in Calls.
        /// </summary>
        public Exception StartError, StopError;
        /// <summary>
        /// Result of KillService; false lets a test check that no start follows a failed kill.
        /// </summary>
        public bool KillSucceeds = true;
        /// <summary>
        /// Ordered names of the recorded operations (start, stop, kill, warning, error, apply,
        /// elevate), compared by tests as a whole sequence.
        /// </summary>
        public List<string> Calls = new List<string>();

        public ServiceControllerStatus GetServiceControllerStatus(string serviceName) => Status;
        public bool IsUserAnAdmin => true;
        /// <summary>
        /// Records "elevate" and reports 0.
        /// </summary>
        public int RestartMPSServiceByElevation() { Calls.Add("elevate"); return 0; }
        public void RobustStartService(string serviceName) { Calls.Add("start"); if (StartError != null) throw StartError; }
        public void RobustStopService(string serviceName) { Calls.Add("stop"); if (StopError != null) throw StopError; }
        public bool KillService(string serviceName) { Calls.Add("kill"); return KillSucceeds; }
        public void MarkNeedForceStartWarning(string diagnosticsPath, string eventSourceName) => Calls.Add("warning");
        public void MarkForceStartError(string eventSourceName, string errorMessage) => Calls.Add("error");
        /// <summary>
        /// Each request gets a new channel, but every channel reads this instance, so later field
        /// changes reach channels created earlier.
        /// </summary>
        public IAgentStatusService GetAgentStatusServiceProxy() => new Channel(this);
        public void Dispose() { }

        /// <summary>
        /// Implements ICommunicationObject beside the status contract so the monitor can read its
        /// State; only GetAgentStatus and ApplyLatestUpdate touch the owner.
        /// </summary>
        private sealed class Channel : IAgentStatusService, ICommunicationObject
        {
            private readonly FakeMonitorService owner;
            public Channel(FakeMonitorService owner) { this.owner = owner; }
            public AgentStatus GetAgentStatus() => owner.GetStatus();
            public void ApplyLatestUpdate(int initiatorSessionId) => owner.Calls.Add("apply");
            public void RefreshConfiguration() { }
            public DateTime GetNextScheduleTime(string taskName) => DateTime.MinValue;
            public void UploadDiscoveryConfiguration(DiscoveryConfiguration configuration, IEnumerable<SnmpV3Configuration> v3Configurations) { }
            public IEnumerable<SnmpV3Configuration> GetSnmpV3Configurations() => null;
            /// <summary>
            /// Always Opened, which the agent shows as "Open" while polls succeed.
            /// </summary>
            public CommunicationState State => CommunicationState.Opened;
            public void Close() { }
            public void Abort() { }
            public void Close(TimeSpan timeout) { }
            public void Open() { }
            public void Open(TimeSpan timeout) { }
            /// <summary>
            /// Asynchronous open and close throw NotSupportedException, and the event accessors
            /// below discard every subscriber.
            /// </summary>
            public IAsyncResult BeginClose(AsyncCallback callback, object state) => throw new NotSupportedException();
            public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();
            public IAsyncResult BeginOpen(AsyncCallback callback, object state) => throw new NotSupportedException();
            public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();
            public void EndClose(IAsyncResult result) { }
            public void EndOpen(IAsyncResult result) { }
            public event EventHandler Closed { add { } remove { } }
            public event EventHandler Closing { add { } remove { } }
            public event EventHandler Faulted { add { } remove { } }
            public event EventHandler Opened { add { } remove { } }
            public event EventHandler Opening { add { } remove { } }
        }
    }
}
