namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Provide access to the local machine.
	/// </summary>
	public interface ILocalMachine
	{
		/// <summary>
		/// The name
		/// </summary>
        string Name { get; set; }

		/// <summary>
		/// The IP address
		/// </summary>
        string IPAddress { get; set; }

		/// <summary>
		/// The Hostname
		/// </summary>
        string Hostname { get; set; }

		/// <summary>
		/// The Operating System
		/// </summary>
        string OperatingSystem { get; set; }
    }
}
