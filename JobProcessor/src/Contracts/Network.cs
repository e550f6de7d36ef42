/*
 * Describes a network destination: IPAddress is required for both serialization and validation,
 * while host name, share name and SNMP data are omitted when null.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Network
    {
        [DataMember(IsRequired = true), Required]
        public string IPAddress { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string ShareName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Snmp SNMP { get; set; }
    }
}
