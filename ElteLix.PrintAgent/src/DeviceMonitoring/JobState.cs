namespace ElteLix.PrintAgent.DeviceMonitoring
{
    /// <summary>
    /// Enum states that a monitored job can be in.
    /// </summary>
    public enum JobState : int
    {
		/// <summary>
		/// Undefined state.
		/// </summary>
        Unknown,

		/// <summary>
		/// Windows/jalvitor has job
		/// </summary>
        Spooling,

		/// <summary>
		/// Printer is busy with another job or in error.
		/// </summary>
        WaitingForPrinterIdle,

		/// <summary>
		/// Printer is idle and we are waiting for printing to begin.
		/// </summary>
        WaitingToPrint,

		/// <summary>
		/// Is printing its job.
		/// </summary>
        Printing,

		/// <summary>
		/// Has finished printing.
		/// </summary>
        Printed,

		/// <summary>
		/// The job and any jobs are submitted and device is now idle, so monitor will pass up the page count now.
		/// </summary>
        CompleteWaitingForIdle,

		/// <summary>
		/// monitoring has completed for job.
		/// </summary>
        Complete,

		/// <summary>
		/// Monitoring of the job has ended (counted, cancelled or lost).
		/// </summary>
        Idle,

		/// <summary>
		/// Waiting for the job's page count from the application.
		/// </summary>
        Verify,

		/// <summary>
		/// Printing took longer than estimated; monitoring stopped.
		/// </summary>
        StoppedMonitoringAsLess
    }
}
