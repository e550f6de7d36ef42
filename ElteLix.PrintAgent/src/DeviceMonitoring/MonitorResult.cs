namespace ElteLix.PrintAgent.DeviceMonitoring
{
    /// <summary>
    /// Outcome of monitoring process.
    /// </summary>
    public enum MonitorResult : int
    {
		/// <summary>
		/// Unknown.
		/// </summary>
        Unknown,

		/// <summary>
		/// Monitor is in an unexpected state
		/// </summary>
        ErrorState,

		/// <summary>
		/// IP address has changed
		/// </summary>
        DeviceAddressChanged,

		/// <summary>
		/// Query to device failed
		/// </summary>
        DeviceQueryFailure,

		/// <summary>
		/// Already monitoring a job
		/// </summary>
        AlreadyTrackingJob,

		/// <summary>
		/// Another job started on the device
		/// </summary>
        AnotherJobStarted,

		/// <summary>
		/// Missed initial Idle, not able to monitor
		/// </summary>
        MissedInitialIdle,

		/// <summary>
		/// Missed Printing state, not able to monitor
		/// </summary>
        MissedPrintingState,

		/// <summary>
		/// Job not found on device
		/// </summary>
        NoJobDetected,

        /// <summary>
        /// Enough pages printed for job identified by page count
        /// </summary>
        EnoughPagesPrinted,

		/// <summary>
		/// Device is still printing
		/// </summary>
        StillPrinting,

		/// <summary>
		/// Small job, too tiny to bother with page counting.
		/// </summary>
        SmallJob,

		/// <summary>
		/// Device has no page count.
		/// </summary>
        NoPageCountValue,

		/// <summary>
		/// Device has no lifetime page count (odd).
		/// </summary>
        NoLifeCountValue,

		/// <summary>
		/// Page count agrees with device count.
		/// </summary>
        CountsAgree,

		/// <summary>
		/// Job page count replaces counted pages.
		/// </summary>
        ReplacePageCount,

		/// <summary>
		/// Monitored pages and job page count differ, or the job did not finish.
		/// </summary>
        Failed,

		/// <summary>
		/// The application reported no pages.
		/// </summary>
        PassedNoPagesPrinted,

		/// <summary>
		/// Printing took longer than estimated.
		/// </summary>
        ExceedsEstimatedPrintTime
    }
}
