/*
 * Implements IMonitorService as a MEF export, giving the monitor status checks, start and stop
 * with retries, process killing, event-log writes and elevation for the agent service. Most
 * members delegate to ServiceOperations or Helper.Utils. The one piece of state is a named-pipe
 * channel factory for IAgentStatusService: it is created on first use, then reused, and Dispose
 * closes it. RestartMPSServiceByElevation relaunches the running executable with the "restartsvc"
 * argument under an elevation prompt and waits for it; Program.Main handles that argument by
 * restarting the service and returning its result as the exit code.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Default = ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources.Strings;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor
{
    [Export(typeof(IMonitorService))]
    sealed class MonitorService : IMonitorService, IDisposable
    {
        #region Private Fields

        private bool isDebug;

        /// <summary>
        /// The retry count of operations of starting or stopping of MPS services.
        /// </summary>
        private const int MPSServiceRetries = 2;

        #endregion

        #region Constructor

        public MonitorService()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the current status of the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns></returns>
        public ServiceControllerStatus GetServiceControllerStatus(string serviceName)
        {
            // Delegates to ServiceOperations; what happens for an unknown service name is decided
            // there.
            return ServiceOperations.GetServiceStatus(serviceName);
        }

        public IAgentStatusService GetAgentStatusServiceProxy()
        {
            // The factory is built once and reused; every call returns a new channel, which the
            // caller then owns.
            if (pipeFactory == null)
            {
                // No transport security, and replies of up to 1048576 bytes (1024 × 1024) are
                // accepted.
                var pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                {
                    MaxReceivedMessageSize = 1048576L,
                };
                // Must match the address the agent service listens on, or calls on the returned
                // channel fail.
                var pipeEndpoint = new EndpointAddress("net.pipe://localhost/ElteLix/Agent/Service/AgentStatus");
                pipeFactory = new ChannelFactory<IAgentStatusService>(pipeBinding, pipeEndpoint);
            }
            return pipeFactory.CreateChannel();
        }

        public bool IsDebug
        {
            get { return isDebug; }
            private set
            {
                if (isDebug != value)
                {
                    isDebug = value;
                }
            }
        }

        /// <summary>
        /// Checks whether or not the current user is local administrator.
        /// </summary>
        /// <returns></returns>
        public bool IsUserAnAdmin => Common.Utility.IsUserAnAdmin;

        public void MarkNeedForceStartWarning(string diagnosticsPath, string eventSourceName)
        {
            // Writes the force-start marker under the diagnostics path first, then a warning event
            // that names the agent service.
            Helper.Utils.MarkMPSSerivceForceStart(diagnosticsPath);
            Helper.Utils.WriteToEventLog(eventSourceName, EventLogEntryType.Warning, Default.ServiceForceStartWarning, BrandingHelper.AgentServiceName);
        }


        /// <summary>
        /// Notices the event log about the operation of starting service failed, and provides the error message.
        /// </summary>
        /// <param name="eventSourceName">The name of the event source.</param>
        /// <param name="errorMessage">The error message.</param>
        public void MarkForceStartError(string eventSourceName, string errorMessage)
        {
            Helper.Utils.WriteToEventLog(eventSourceName, EventLogEntryType.Error, errorMessage);
        }

        /// <summary>
        /// Restarts the MPS service by elevation.
        /// </summary>
        /// <returns>Exit code of the elevated process, 1 if it could not be started.</returns>
        public int RestartMPSServiceByElevation()
        {
            // Replaced by the child's exit code, or by 1 if starting it throws Win32Exception, for
            // example when the user declines the elevation prompt.
            int exitcode = -1;
            var psi = new ProcessStartInfo
            {
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = Assembly.GetEntryAssembly().Location,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true,
                ErrorDialog = false,
                Arguments = "restartsvc"
            };

            try
            {
                using (Process winProcess = Process.Start(psi))
                {
                    // Blocks with no timeout until the elevated process exits.
                    winProcess.WaitForExit();
                    exitcode = winProcess.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                exitcode = 1;
            }
            return exitcode;
        }

        /// <summary>
        /// Robusts the start of the given service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        public void RobustStartService(string serviceName)
        {
            // Two retries, each allowed a one-minute timeout; RobustStopService uses the same
            // limits.
            ServiceOperations.RobustStart(serviceName, MPSServiceRetries, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Robusts the stop of given service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        public void RobustStopService(string serviceName)
        {
            ServiceOperations.RobustStop(serviceName, MPSServiceRetries, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Kills given service
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns></returns>
        public bool KillService(string serviceName)
        {
            // If the lookup throws, processId stays -1 and no kill is attempted, so the method
            // returns false.
            int processId = -1;
            bool ret = false;
            try
            {
                processId = ServiceOperations.GetProcessIdByServiceName(serviceName);
            }
            catch (Exception ex)
            {
                Common.Logging.Logger.LogError("[Utils](KillServiceProcess) Failed to get service({0})'s process id, error:{1}", serviceName, ex.Message);
            }
            // Only positive ids are killed; a zero or negative id skips straight to returning
            // false.
            if (processId > 0)
            {
                Common.Logging.Logger.Log("[Utils](KillServiceProcess) Start killing service({0})'s process ({1})", serviceName, processId);
                try
                {
                    // Failures inside KillProcess, including GetProcessById throwing when no such
                    // process exists, are logged here and give false.
                    ret = KillProcess(processId);
                }
                catch (Exception ex)
                {
                    Common.Logging.Logger.LogError("[Utils](KillServiceProcess) Failed to kill service({0})'s process ({1}), error:{2}", serviceName, processId, ex.Message);
                }
            }
            return ret;
        }

        private bool KillProcess(int processId)
        {
            bool ret = false;
            var process = Process.GetProcessById(processId);

            if (process != null)
            {
                process.Kill();
                Common.Logging.Logger.Log("[Utils](KillServiceProcess) Sent kill command to process {0}.", processId);
                // Waits with no timeout, so true is returned only after the process has actually
                // exited.
                process.WaitForExit();
                Common.Logging.Logger.Log("[Utils](KillServiceProcess) Process {0} killed.", processId);
                ret = true;
            }
            return ret;
        }

        #endregion

        #region IDisposable Support

        private ChannelFactory<IAgentStatusService> pipeFactory;
        /// <summary>
        /// Closes the channel factory created by GetAgentStatusServiceProxy; channels it handed out
        /// are not closed here.
        /// </summary>
        public void Dispose()
        {
            if (pipeFactory != null)
            {
                bool closed = false;
                try
                {
                    pipeFactory.Close();
                    closed = true;
                }
                finally
                {
                    // If Close threw, Abort tears the factory down, and the exception from Close
                    // still propagates after the finally block.
                    if (!closed)
                    {
                        pipeFactory.Abort();
                    }
                }
            }
        }
        #endregion
    }
}
