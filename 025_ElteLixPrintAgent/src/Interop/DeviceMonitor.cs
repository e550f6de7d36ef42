using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.Interop
{
    /// <summary>
    /// Forwards each call to SettingsManager. Results go back through out parameters in the shape
    /// IDeviceMonitor declares.
    /// </summary>
    class DeviceMonitor : IDeviceMonitor
    {
        public DeviceMonitor()
        {
        }

        public void MonitorPrinter(string printerName, string ipAddr)
        {
            SettingsManager.Instance.MonitorPrinter(printerName, ipAddr);
        }

        public void StartMonitoringJob(string printerName, string jobGuid)
        {
            SettingsManager.Instance.StartMonitoringJob(printerName, jobGuid);
        }

        public void AssignPageCounterCount(string jobGuid, int count)
        {
            SettingsManager.Instance.AssignPageCounterCount(jobGuid, count);
        }

        public void IsMonitoringEnabled(out bool isMonitoring)
        {
            isMonitoring = SettingsManager.Instance.IsMonitoringEnabled();
        }

        public void IsActiveMode(out bool isActiveMode)
        {
            isActiveMode = SettingsManager.Instance.IsActiveMode();
        }

        public void IsMonitoringJob(string jobGuid, out bool isMonitoring)
        {
            isMonitoring = SettingsManager.Instance.IsMonitoringJob(jobGuid);
        }

        public void GetMonitoredCount(string jobGuid, out int monitorCountResult, out int count)
        {
            // Calls a static SettingsManager member rather than Instance. It returns the result
            // code and writes the count through the out parameter.
            monitorCountResult = SettingsManager.GetMonitoredCount(jobGuid, out count);
        }
    }
}
