namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Print Agent type
	/// </summary>
	public enum PrintAgentType
	{
		/// <summary>
		/// Windows Print Agent
		/// </summary>
		Windows,

		/// <summary>
		/// Jalvitor Print Agent
		/// </summary>
		Jalvitor,

		/// <summary>
		/// Mac Os Print Agent
		/// </summary>
		Mac,

		/// <summary>
		/// OpenId Linux Print Agent
		/// </summary>
		OpenIdLinux,

		DirectPrint,

		PrintManager
	}
}
