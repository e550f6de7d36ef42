namespace ElteLix.PrintAgent.DeviceMonitoring
{
    /// <summary>
    /// The state of particular device.
    /// </summary>
    public enum DeviceState 
    {
		/// <summary>
		/// Undefined state.
		/// </summary>
        Unknown,

		/// <summary>
		/// Printer is idle.
		/// </summary>
        Idle,

		/// <summary>
		/// Printer is busy (printing).
		/// </summary>
        Busy,

		/// <summary>
		/// Printer is offline.
		/// </summary>
        Offline,

		/// <summary>
		/// Printer has an error condition.
		/// </summary>
        Error,
    }
}
