namespace ElteLix.PrintAgent.DeviceMonitoring
{
	/// <summary>
	/// Outcome of device monitoring tests
	/// </summary>
	public enum DeviceMonitorResult
	{
		/// <summary>
		/// Undefined result.
		/// </summary>
        Unknown,

		/// <summary>
        /// Device is not being monitored.
		/// </summary>
        NotMonitored,

		/// <summary>
		/// monitoring is ongoing
		/// </summary>
        IsMonitoring,

		/// <summary>
		/// device type doesnt support monitoring
		/// </summary>
        UnableToMonitor,

		/// <summary>
		/// local and remote counts agree
		/// </summary>
        CountsAgree,

		/// <summary>
		/// remote count should be used instead of local count.
		/// </summary>
        ReplaceCount,

		/// <summary>
		/// the application reported no pages
		/// </summary>
        PassedNoPagesPrinted,

		/// <summary>
		/// printing took longer than estimated
		/// </summary>
        ExceedsEstimatedPrintTime,

		/// <summary>
		/// no printing was seen at the device
		/// </summary>
        CouldntDetectPrinting,

		/// <summary>
		/// the job did not finish printing
		/// </summary>
        DidntFinish
    }
}
