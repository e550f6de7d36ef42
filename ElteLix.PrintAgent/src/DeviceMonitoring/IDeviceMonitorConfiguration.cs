using System;
using System.Collections.Generic;

namespace ElteLix.PrintAgent.DeviceMonitoring
{
	#region IDeviceMonitorConfiguration

	/// <summary>
    /// Provide access to the configuration properties of the device monitor.
	/// </summary>
    public interface IDeviceMonitorConfiguration
    {
		/// <summary>
        /// Is SNMP monitoring enabled?
		/// </summary>
		/// <value>
        /// <c>true</c> if we have device monitoring enabled otherwise <c>false</c>.
		/// </value>
        bool Enabled { get; }

        /// <summary>
        /// Are we allowed to make active SNMP calls for monitoring?
        /// </summary>
        bool ActiveMode { get; }

        /// <summary>
        /// Is the monitor allowed to listen to incoming traps
        /// </summary>
        bool PassiveMode { get; }

		/// <summary>
        /// SNMP communities to try.
		/// </summary>
        IEnumerable<string> Commnities { get; }

        /// <summary>
        /// Port to use for SNMP
        /// </summary>
        int Port { get; }

        /// <summary>
        /// how long to wait for SNMP requests to timeout.
        /// </summary>
        int RequestTimeout { get; }

        /// <summary>
        /// Interval between SNMP page count requests.
        /// </summary>
        int SnmpQueryRate { get; }

        /// <summary>
        /// minimum page count query interval (maximum frequency).
        /// </summary>
        int MinSnmpQueryRate { get; }

        /// <summary>
        /// If we find that page counting returns 0 for a job then replace with the job page amount.
        /// </summary>
        int ReplacePageCountLowerThreshold { get; }

        /// <summary>
        /// Estimated time to print if none available from printer.
        /// </summary>
        TimeSpan DefaultEstimatedPrintTime { get; }

		/// <summary>
        /// minimum estimated device print time.
		/// </summary>
        TimeSpan MinEstimatedPrintTime { get; }

		/// <summary>
        /// maximum estimated device print time.
		/// </summary>
        TimeSpan MaxEstimatedPrintTime { get; }

		/// <summary>
        /// default device pages per minute.
		/// </summary>
        int DefaultPpm { get; }

        /// <summary>
        /// Number of consecutive sneaking queries for Idle after a Printing status is seen for "Print job" to be deemed "Finished"
        /// </summary>
        int ConsecutiveIdlesBeforeFinishedPrinting { get; }

        /// <summary>
        /// Override device IP address to use (normally this will be taken from the backspool label)
        /// </summary>
        string OverrideDeviceIpAddress { get; }
    }

    #endregion
}
