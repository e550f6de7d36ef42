/*
 * Lets interop callers drive printer and per-job page monitoring. A printer is registered by name
 * and IP address, a job is started against a printer by its job guid string, a page count can be
 * assigned to that guid, and status and counts are read back by the same guid. The class holds no
 * fields, so every result comes from the shared DeviceMonitoringManager.Instance.
 */
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.DeviceMonitoring;

namespace ElteLix.PrintAgent.Interop
{
    /// <summary>
    /// Forwards each call to DeviceMonitoringManager. Results go back through out parameters in the shape
    /// IDeviceMonitor declares.
    /// </summary>
    class DeviceMonitor : IDeviceMonitor
    {
        public DeviceMonitor()
        {
        }

        public void MonitorPrinter(string printerName, string ipAddr)
        {
            DeviceMonitoringManager.Instance.MonitorPrinter(printerName, ipAddr);
        }

        public void StartMonitoringJob(string printerName, string jobGuid)
        {
            DeviceMonitoringManager.Instance.StartMonitoringJob(printerName, jobGuid);
        }

        public void AssignPageCounterCount(string jobGuid, int count)
        {
            DeviceMonitoringManager.Instance.AssignPageCounterCount(jobGuid, count);
        }

        public void IsMonitoringEnabled(out bool isMonitoring)
        {
            isMonitoring = DeviceMonitoringManager.Instance.IsMonitoringEnabled();
        }

        public void IsActiveMode(out bool isActiveMode)
        {
            isActiveMode = DeviceMonitoringManager.Instance.IsActiveMode();
        }

        public void IsMonitoringJob(string jobGuid, out bool isMonitoring)
        {
            isMonitoring = DeviceMonitoringManager.Instance.IsMonitoringJob(jobGuid);
        }

        /// <summary>
        /// The count and the result code come from two separate manager calls made one after the
        /// other, so each is read at its own moment for the same guid.
        /// </summary>
        public void GetMonitoredCount(string jobGuid, out int monitorCountResult, out int count)
        {
            // The result code is the job's DeviceMonitorResult; the count its monitored pages.
            count = DeviceMonitoringManager.Instance.GetMonitorCount(jobGuid);
            monitorCountResult = (int)DeviceMonitoringManager.Instance.GetDeviceMonitorResult(jobGuid);
        }
    }
}
