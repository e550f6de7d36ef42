namespace ElteLix.PrintAgent.HomeDeviceDetection
{
	/// <summary>
	/// Read and write box/printer history.
	/// </summary>
	public interface IDevicePrintHistoryLoader
	{
		/// <summary>
		/// Load the printer and box history from the cache file
		/// </summary>
	    DevicePrintHistory LoadDevicePrintHistoryFromFileNoThrow();

        /// <summary>
        /// Save the printer and box history to cache file
        /// </summary>
        /// <param name="devices">The history to save.</param>
        void SaveDevicePrintHistoryToFileNoThrow(DevicePrintHistory devices);
	}
}
