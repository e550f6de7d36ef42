using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Holds connection details for a SecureRelease server.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class ServerContactDetails : BaseDataContract
    {
        public ServerContactDetails()
            : base()
        {
        }

        /// <summary>
        /// Chains to this() so any setup in the parameterless constructor also applies. The
        /// endpoint is stored without a null check.
        /// </summary>
        public ServerContactDetails(NetworkEndpoint networkEndpoint)
            : this()
        {
            this.NetworkEndpoint = networkEndpoint;
        }

        /// <summary>
        /// Gets or sets the details for contacting a server over the network.
        /// </summary>
        [DataMember(IsRequired = true)]
        public NetworkEndpoint NetworkEndpoint { get; set; }
    }
}
