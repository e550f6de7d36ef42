using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Key material for the agent. Uses public fields and the default namespace, and every member
    /// is written even when null.
    /// </summary>
    [DataContract]
    public class SecureKey
    {
        /// <summary>
        /// The Customer Id Guid
        /// </summary>
        [DataMember]
        public string CustomerId;
        /// <summary>
        /// The Machine Id Guid
        /// </summary>
        [DataMember]
        public string MachineId;
        /// <summary>
        /// The Site Key Guid.
        /// </summary>
        [DataMember]
        public string SiteKey;
        /// <summary>
        /// The Private Rsa Key
        /// </summary>
        [DataMember]
        public string PrivateRsaKey;
    }
}
