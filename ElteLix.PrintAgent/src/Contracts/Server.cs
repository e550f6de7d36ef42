/*
 * Identifies a server by IP address. Hostname has no Order, so it is written before IPAddress.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class Server
	{
		[DataMember( IsRequired = true, Order = 0 )]
		public string IPAddress { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string Hostname { get; set; }
	}
}
