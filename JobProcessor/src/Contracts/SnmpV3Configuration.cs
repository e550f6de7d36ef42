/*
 * Holds one named set of SNMP v3 credentials; protocols and passwords are plain strings with no
 * checks here.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class SnmpV3Configuration
    {
        /// <summary>
        /// IsRequired with EmitDefaultValue false makes the serializer throw when writing this,
        /// ConfigurationName or Username while null, and makes reading fail if any is absent.
        /// </summary>
        [DataMember(IsRequired = true, EmitDefaultValue = false)]
        public string ConfigurationGuid { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false)]
        public string ConfigurationName { get; set; }

#region SNMP V3 Parameters

        [DataMember(IsRequired = true, EmitDefaultValue = false)]
        public string Username { get; set; }

        /// <summary>
        /// The authentication, privacy and context members are optional and omitted when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string AuthenticationProtocol { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AuthenticationPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivacyProtocol { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivacyPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ContextName { get; set; }

#endregion SNMP V3 Parameters
    }
}
