/*
 * Groups SNMP v3 configurations under two Guids; no member is required, so a missing Guid stays
 * Guid.Empty after reading.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class SnmpV3Configurations
    {
        [DataMember]
        public Guid SnmpConfigurationGuid { get; set; }
        [DataMember]
        public Guid CustomerGuid { get; set; }
        [DataMember]
        public IEnumerable<SnmpV3Configuration> Configurations { get; set; }
    }
}
