namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Job source type
	/// </summary>
	public enum JobSource
	{
		/// <summary>
		/// Unknown source
		/// </summary>
		Unknown,

		/// <summary>
		/// Windows printer
		/// </summary>
		Windows,
	
		/// <summary>
		/// Jalvitor print device
		/// </summary>
		Jalvitor,

        /// <summary>
        /// MAC OSX
        /// </summary>
        Mac
	}
}
