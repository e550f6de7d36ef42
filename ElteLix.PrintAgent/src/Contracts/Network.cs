/*
 * Holds network reachability details: a required IP address string plus an optional hostname,
 * share name and SNMP section, each omitted when null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Network
    {
        string networkIPAddress;
        string networkHostname;
        string networkShareName;
        Snmp snmpInfo;

        /// <summary>
        /// Required on both sides: a missing element fails deserialization, and DataAnnotations
        /// validation rejects null or empty text; the address format is not checked.
        /// </summary>
        [DataMember(IsRequired = true), Required]
        public string IPAddress { get { return networkIPAddress; } set { networkIPAddress = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get { return networkHostname; } set { networkHostname = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string ShareName { get { return networkShareName; } set { networkShareName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public Snmp SNMP { get { return snmpInfo; } set { snmpInfo = value; } }
    }
}
