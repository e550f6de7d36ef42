/*
 * COM dual interface to the device monitor; jobs are identified by a GUID string, and each query
 * returns its answer through out parameters rather than a return value.
 */
using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Device monitor interface.
	/// </summary>
	[ComVisible(true)]
	[Guid("1ACD73DB-8044-40C9-9CB0-FBEAA7A645BA")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IDeviceMonitor
	{
        void MonitorPrinter(string printerName, string ipAddr);

        void StartMonitoringJob(string printerName, string jobGuid);
		
        void AssignPageCounterCount(string jobGuid, int count);
        
        void IsMonitoringEnabled(out bool isMonitoring);

		void IsActiveMode(out bool isActiveMode);

		void IsMonitoringJob(string jobGuid, out bool isMonitoring);

		/// <summary>
		/// Two values come back: a result code and the count.
		/// </summary>
		void GetMonitoredCount(string jobGuid, out int monitorCountResult, out int count);
	}
}
