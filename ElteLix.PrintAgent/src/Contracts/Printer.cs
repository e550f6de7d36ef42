/*
 * Describes the target printer. The machine and the destination must be present on
 * deserialization, while the name, driver name and diagnostics are left out of the output when
 * null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class Printer
	{
		[DataMember( Order = 0, EmitDefaultValue = false )]
		public string Name { get; set; }

		[Required]
		[DataMember( IsRequired = true, Order = 1 )]
		public Machine Machine { get; set; }

		[DataMember( Order = 2, EmitDefaultValue = false )]
		public string DriverName { get; set; }

		[DataMember( IsRequired = true, Order = 3 )]
		public Destination Destination { get; set; }

		[DataMember( Order = 4, EmitDefaultValue = false )]
		public Diagnostics Diagnostics { get; set; }
	}
}
