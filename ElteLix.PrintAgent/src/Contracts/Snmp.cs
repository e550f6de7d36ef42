/*
 * Holds SNMP data read from a networked device, plus two diagnostic identifiers, and leaves out
 * every member but MacAddress when it is null.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract(Namespace = "http://www.evritro.com/Beacon")]
	public class Snmp
	{
		/// <summary>
		/// MacAddress is the only member whose absence makes deserialization fail.
		/// </summary>
		[DataMember(IsRequired = true, Order = 0)]
		public string MacAddress { get; set; }

		[DataMember(EmitDefaultValue = false, Order = 1)]
		public string Make { get; set; }

		[DataMember(EmitDefaultValue = false, Order = 2)]
		public string Model { get; set; }

		[DataMember(EmitDefaultValue = false, Order = 3)]
		public string SerialNumber { get; set; }
		string serialNumber;
		bool serialNumberMarkedAsTrimmed;

		/// <summary>
		/// This member is serialized under its own name and returns the value stored through its
		/// setter, with leading and trailing dashes, spaces and zeros removed. For example,
		/// "00-AB12 -0" becomes "AB12", and null stays null.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		string SerialNumber2 { get { return this.serialNumber?.Trim( new[] { '-', ' ', '0' } ); } set { this.serialNumber = value; } }

		[DataMember(EmitDefaultValue = false)]
		public string Location { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public SnmpDiagnostics Diagnostics { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string SystemDescription { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string DeviceDescription { get; set; }
	}

	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class SnmpDiagnostics
	{
		[DataMember( EmitDefaultValue = false )]
		public string SysObjectID { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string SystemManufacturer { get; set; }
	}
}
