using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes the response from a request to discover SecureRelease servers.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class FindServersResponse : BaseOperationResponseDataContract
    {
        public FindServersResponse()
            : this(new List<ServerInformation>())
        {
        }

        /// <summary>
        /// The list is kept by reference with no null check. The parameterless constructor supplies
        /// an empty list instead.
        /// </summary>
        public FindServersResponse(IList<ServerInformation> servers)
        {
            this.Servers = servers;
        }

        /// <summary>
        /// Gets the list of servers found.
        /// This must not be null, but can be empty.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<ServerInformation> Servers { get; set; }
    }
}
