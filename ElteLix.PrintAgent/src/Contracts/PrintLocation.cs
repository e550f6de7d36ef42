namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Type of the location the job is to be printed at.
	/// </summary>
	public enum PrintLocation
	{
		/// <summary>
		/// A managed office device.
		/// </summary>
		Office,

		/// <summary>
		/// A device at home
		/// </summary>
		Home
	}
}
