/*
 * Tracks and controls the agent Windows service through an IMonitorService. A 10-second timer
 * polls the service controller status and raises ServiceControllerStatusChanged only when the
 * status differs from the last value seen. Restart, force-restart and start methods stop, start or
 * kill the service, and report failures to the log and to the given event source. Two interlocked
 * flags keep a poll from overlapping another poll and let callers see that a restart is running.
 * Polling starts only when EnableStatusUpdate(true) is called, and Dispose closes the timer.
 */
using System;
using System.Globalization;
using System.ServiceProcess;
using System.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources;
using Timer = System.Timers.Timer;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Models
{
    sealed class MPSService : IDisposable
    {
        // Since we need to first stop and then start the service during restart, total number of transactions is 2
        const int MPSServiceRetries = 2;
        /// <summary>
        /// Every stop, start, kill and status query in this class goes through this service.
        /// </summary>
        readonly IMonitorService monitorService;

        /// <summary>
        /// Read from branding when the object is created; every service operation targets this
        /// name.
        /// </summary>
        string serviceName = BrandingHelper.AgentServiceName;
        /// <summary>
        /// Non-zero while UpdateMPSServiceStatus runs. It is set by CompareExchange and cleared in
        /// that method's finally block, so an overlapping timer tick skips its poll rather than
        /// waiting.
        /// </summary>
        long readingMPSServiceStatus;
        /// <summary>
        /// Non-zero while RestartMPSService runs. It is read through Interlocked.Read so that the
        /// 64-bit value is read atomically.
        /// </summary>
        long restartingMPSServiceStatus;
        readonly Timer monitorTimer;

        public MPSService(IMonitorService monitorService)
        {
            this.monitorService = monitorService;
            // Starts as Stopped, so the first poll that finds the service running sees a
            // difference and raises the change event.
            ServiceStatus = ServiceControllerStatus.Stopped;

            // The timer is created disabled and raises Elapsed on thread-pool threads, which is
            // why polls are guarded by readingMPSServiceStatus.
            monitorTimer = new Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);
            monitorTimer.Elapsed += (obj, e) => UpdateMPSServiceStatus();
        }

        public event EventHandler ServiceControllerStatusChanged;

        public bool HasError { get; private set; }

        public string ErrorMessage { get; private set; }

        public string ServiceName
        {
            get
            {
                return serviceName;
            }
        }

        /// <summary>
        /// Last status stored by a poll. A failed poll stores Stopped, because the poll's local
        /// status keeps its Stopped default.
        /// </summary>
        public ServiceControllerStatus ServiceStatus { get; private set; }

        public bool IsRestartingMPSService
        {
            get
            {
                return Interlocked.Read(ref restartingMPSServiceStatus) != 0;
            }
        }

        bool IsReadingMPSServiceStatus
        {
            get
            {
                return Interlocked.Read(ref readingMPSServiceStatus) != 0;
            }
        }

        /// <summary>
        /// Enabling also polls at once, so callers don't wait 10 seconds for the first status.
        /// </summary>
        public void EnableStatusUpdate(bool enabled)
        {
            monitorTimer.Enabled = enabled;
            if (enabled)
            {
                UpdateMPSServiceStatus();
            }
        }

        /// <summary>
        /// Returns 0 when both the stop and the start succeed. It returns -1 when either one
        /// throws, or when IsRestartingMPSService is already true.
        /// </summary>
        public int RestartMPSService()
        {
            int result = -1;
            if (!IsRestartingMPSService)
            {
                // Makes IsRestartingMPSService report true for the whole restart; the finally
                // block clears the flag on every path.
                Interlocked.Increment(ref restartingMPSServiceStatus);
                // The stop runs before the start. If the stop throws, the start is skipped and -1
                // is returned.
                try
                {
                    // Stop MPS
                    monitorService.RobustStopService(serviceName);

                    // Start MPS
                    monitorService.RobustStartService(serviceName);

                    result = 0;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[MPSService](RestartService) Exception was thrown while restarting the service.");
                    result = -1;
                }
                finally
                {
                    Interlocked.Decrement(ref restartingMPSServiceStatus);
                }
            }

            return result;
        }

        /// <summary>
        /// Records the force-start warning first and then tries a normal stop. Only an
        /// ApplicationException from the stop, treated as a timeout, leads to killing the service
        /// process; other exceptions from the stop propagate to the caller.
        /// </summary>
        public void ForceRestartMPSService(string diagnosticsPath, string eventSourceName)
        {
            monitorService.MarkNeedForceStartWarning(diagnosticsPath, eventSourceName);

            bool success = false;

            try
            {
                monitorService.RobustStopService(serviceName);
                success = true;
            }
            catch (ApplicationException)
            {
                // Service can be stopped due to execution timeout
                // Try to kill the service process and startup a new service
                Logger.Log("[MPSService](ForceRestartMPSService) Service stop timed out, start killing the service '{0}'.", serviceName);

                // Kill Existing Service
                success = monitorService.KillService(serviceName);
                Logger.Log("[MPSService](ForceRestartMPSService) After killing the service '{0}' with result {1}.", serviceName, success);
            }

            // True here after a clean stop, or after a kill that reported success.
            if (success)
            {
                // Restart MPS
                try
                {
                    Logger.Log("[MPSService](ForceRestartMPSService) Restart service '{0}' after killing previous service.", serviceName);
                    monitorService.RobustStartService(serviceName);
                    Logger.Log(Strings.ServiceForceStartCompleted, serviceName);
                }
                catch (ApplicationException ex)
                {
                    // Only an ApplicationException from the start is caught here; other exception
                    // types reach the caller.
                    monitorService.MarkForceStartError(eventSourceName, string.Format(CultureInfo.CurrentCulture, Strings.ServiceForceStartError, serviceName));
                    Logger.LogError(ex, "[MPSService](ForceRestartMPSService) Failed to start a new service process after killing the old service process.");
                }
            }
            else
            {
                monitorService.MarkForceStartError(eventSourceName, string.Format(CultureInfo.CurrentCulture, Strings.ServiceForceStartError, serviceName));
                Logger.LogError("[MPSService](ForceRestartMPSService) Failed to kill the service process and therefore cannot restart the service.");
            }
        }

        /// <summary>
        /// Tries a plain robust start first. With forceKill false, a failure is reported at once
        /// and nothing more is done. With forceKill true, the report is deferred and a second
        /// attempt kills the process and starts the service again. Exceptions other than
        /// ApplicationException from the first start are not caught.
        /// </summary>
        public void TryStartMPSService(bool forceKill, string diagnosticsPath, string eventSourceName)
        {
            bool success = false;

            try
            {
                Logger.Log("[MPSService](TryStartMPSService) Starting to robustly start the service '{0}'.", serviceName);
                monitorService.RobustStartService(serviceName);
                success = true;
                Logger.Log("[MPSService](TryStartMPSService) Completed starting the service successfully.");
            }
            catch (ApplicationException ex)
            {
                success = false;

                if (!forceKill)
                {
                    monitorService.MarkForceStartError(eventSourceName, string.Format(CultureInfo.CurrentCulture, Strings.ServiceForceStartError, serviceName));
                    Logger.LogError(ex, "[MPSService](TryStartMPSService) Failed to start the Agent service.");
                }

                // Otherwise wait until try2 to mark the error
            }

            // Reached only when forceKill was requested and the first start threw
            // ApplicationException.
            if (forceKill && !success)
            {
                // Retry 2: Kill the service and start the service
                monitorService.MarkNeedForceStartWarning(diagnosticsPath, eventSourceName);

                // Kill service
                if (monitorService.KillService(serviceName))
                {
                    // Unlike the first attempt, this catch takes any exception, so a failure of
                    // the second start is reported rather than thrown.
                    try
                    {
                        // Start the service
                        monitorService.RobustStartService(serviceName);
                        Logger.Log(Strings.ServiceForceStartCompleted, serviceName);
                    }
                    catch (Exception ex)
                    {
                        monitorService.MarkForceStartError(eventSourceName, string.Format(CultureInfo.CurrentCulture, Strings.ServiceForceStartError, serviceName));
                        Logger.LogError(ex, Strings.ServiceForceStartError, serviceName);
                    }
                }
                else
                {
                    Logger.LogError("Failed to kill the service process.");
                    monitorService.MarkForceStartError(eventSourceName, string.Format(CultureInfo.CurrentCulture, Strings.ServiceForceStartError, serviceName));
                    Logger.LogError(Strings.ServiceForceStartError, serviceName);
                }
            }
        }

        /// <summary>
        /// CompareExchange sets the flag from 0 to 1 and continues only if it was 0. For example,
        /// tick A sets the flag to 1, tick B sees 1 and returns at once, and A's finally block
        /// brings the flag back to 0.
        /// </summary>
        public void UpdateMPSServiceStatus()
        {
            if (Interlocked.CompareExchange(ref readingMPSServiceStatus, 1, 0) == 0)
            {
                // Defaults to Stopped, so a failed query reports the service as stopped as well as
                // setting HasError.
                var status = ServiceControllerStatus.Stopped;
                try
                {
                    try
                    {
                        // Get in-memory service controller status
                        status = monitorService.GetServiceControllerStatus(serviceName);
                        HasError = false;
                    }
                    catch (Exception ex)
                    {
                        HasError = true;
                        ErrorMessage = ex.Message;
                        Logger.LogError(ex, "[MPSService](UpdateMPSServiceStatus) Encountered an error while getting service controller status.");
                    }

                    // The event fires only when the value changes. An error alone raises it only
                    // if it turns a non-Stopped status into Stopped.
                    if (ServiceStatus != status)
                    {
                        ServiceStatus = status;
                        OnServiceControllerStatusChanged();
                    }
                }
                finally
                {
                    // Only the thread that set the flag to 1 reaches this point, so the decrement
                    // returns it to 0.
                    Interlocked.Decrement(ref readingMPSServiceStatus);
                }
            }
        }

        void OnServiceControllerStatusChanged()
        {
            // Raised on whichever thread ran the poll: the caller's thread through
            // EnableStatusUpdate, otherwise a timer thread-pool thread.
            ServiceControllerStatusChanged?.Invoke(this, EventArgs.Empty);
        }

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
