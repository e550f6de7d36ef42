/*
 * Carries the same address, host name and SNMP data as Network without the share name, with Order
 * fixing the sequence as IPAddress, Hostname, SNMP.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class NetworkIdentity
    {
        [DataMember(IsRequired = true, Order = 0)]
        public string IPAddress { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public string Hostname { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        public Snmp SNMP { get; set; }
    }
}
