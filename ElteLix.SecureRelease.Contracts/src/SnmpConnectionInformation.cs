using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes SNMP connection information for a device.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class SnmpConnectionInformation : BaseDataContract
    {
        public SnmpConnectionInformation()
            : base()
        {
            // The default community is public.
            this.Community = "public";

            // The default port for SNMP is 161
            this.Port = 161;
        }

        /// <summary>
        /// this() sets the defaults first and they are then overwritten, so these arguments always
        /// win. Neither value is checked: a null community or any port number is accepted.
        /// </summary>
        public SnmpConnectionInformation(string community, int port)
            : this()
        {
            this.Community = community;
            this.Port = port;
        }

        /// <summary>
        /// Gets or sets the community string to use to ccess 
        /// the device over SNMP.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Community { get; set; }

        /// <summary>
        /// Gets or sets the UDP port number to use to access
        /// the device over SNMP.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int Port { get; set; }

    }
}
