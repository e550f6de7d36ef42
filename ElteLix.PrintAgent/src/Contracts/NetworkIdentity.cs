/*
 * Identifies a device on the network by its required IP address; the hostname and SNMP details are
 * left out of the output when null.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class NetworkIdentity
	{
		[DataMember( IsRequired = true, Order = 0 )]
		public string IPAddress { get; set; }

		[DataMember( EmitDefaultValue = false, Order = 1 )]
		public string Hostname { get; set; }

		[DataMember( EmitDefaultValue = false, Order = 2 )]
		public Snmp SNMP { get; set; }
	}
}
