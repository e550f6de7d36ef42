/*
 * Holds two optional SNMP diagnostic strings, each left out of the payload when null.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract(Namespace = "http://www.evritro.com/Beacon")]
	public class SnmpDiagnostics
	{
		[DataMember(EmitDefaultValue=false)]
		public string SysObjectID { get; set; }
		[DataMember(EmitDefaultValue=false)]
		public string SystemManufacturer { get; set; }
	}
}
