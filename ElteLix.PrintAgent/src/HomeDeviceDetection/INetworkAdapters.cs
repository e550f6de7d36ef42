using System.Collections.Generic;

namespace ElteLix.PrintAgent.HomeDeviceDetection
{
	/// <summary>
	/// Access to network adapter information
	/// </summary>
	public interface INetworkAdapters
	{
		/// <summary>
		/// Get a list of network adapters connected to this computer.
		/// </summary>
		List<NetworkAdapter> GetNetworkAdapters();
	}
}
