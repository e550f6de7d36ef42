/*
 * Bundles a set of SnmpV3Configuration entries with a configuration GUID and a customer GUID.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class SnmpV3Configurations
    {
        /// <summary>
        /// Guid fields default to Guid.Empty, and with a plain DataMember they are written even
        /// when never set.
        /// </summary>
        private Guid snmpConfigurationGuid;
        private Guid customerGuid;
        private IEnumerable<SnmpV3Configuration> configurations;

        [DataMember()]
        public Guid SnmpConfigurationGuid
        {
            get { return this.snmpConfigurationGuid; }
            set { this.snmpConfigurationGuid = value; }
        }

        [DataMember()]
        public Guid CustomerGuid
        {
            get { return this.customerGuid; }
            set { this.customerGuid = value; }
        }

        /// <summary>
        /// Any IEnumerable can be assigned here, including a lazy query, which the serializer walks
        /// when writing. A null value is written as a nil element.
        /// </summary>
        [DataMember()]
        public IEnumerable<SnmpV3Configuration> Configurations
        {
            get { return this.configurations; }
            set { this.configurations = value; }
        }
    }
}
