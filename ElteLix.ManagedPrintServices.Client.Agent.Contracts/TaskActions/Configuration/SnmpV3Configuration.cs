using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration
{
    /// <summary>
    /// One SNMPv3 credential set: the print agent's <see cref="PrintAgent.Contracts.SnmpV3Configuration"/>.
    /// Protocol names are the <see cref="AuthenticationProtocol"/> and <see cref="PrivacyProtocol"/> names.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class SnmpV3Configuration : PrintAgent.Contracts.SnmpV3Configuration
    {
        public SnmpV3Configuration Copy()
        {
            return (SnmpV3Configuration)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// The customer's SNMPv3 credential sets as the server keeps them.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class SnmpV3Configurations
    {
        [DataMember]
        public Guid SnmpConfigurationGuid { get; set; }

        [DataMember]
        public Guid CustomerGuid { get; set; }

        [DataMember]
        public IEnumerable<SnmpV3Configuration> Configurations { get; set; }
    }

    public enum AuthenticationProtocol
    {
        None,
        MD5,
        SHA,
        SHA256,
        SHA384,
        SHA512,
    }

    public enum PrivacyProtocol
    {
        None,
        DES,
        AES,
        AES192,
        AES256,
    }
}
