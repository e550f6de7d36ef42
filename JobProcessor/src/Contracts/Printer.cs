/*
 * Ties a printer name and driver to its host machine and destination. Machine is required by both
 * the serializer and validation, and Destination only by the serializer, since it lacks
 * [Required].
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Printer
    {
        [DataMember(EmitDefaultValue = false, Order = 0)]
        public string Name { get; set; }
        [DataMember(IsRequired = true, Order = 1), Required]
        public Machine Machine { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string DriverName { get; set; }
        [DataMember(IsRequired = true, Order = 3)]
        public Destination Destination { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public Diagnostics Diagnostics { get; set; }
    }
}
