using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes a request to discover SecureRelease servers.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class FindServersRequest : BaseOperationRequestDataContract
    {
        public FindServersRequest()
            : this(new List<string>())
        {
        }

        /// <summary>
        /// Users starts as an empty list, so a name-only search carries no users. An empty name is
        /// allowed; only null is rejected.
        /// </summary>
        public FindServersRequest(string serverName)
            : this(new List<string>())
        {
            ArgumentValidator.ValidateArgumentNotNull("serverName", serverName);
            this.ServerName = serverName;
        }

        public FindServersRequest(IList<string> users)
        {
            // Checked before any assignment. Every constructor ends here, so all of them set
            // contract version 2.0.
            ArgumentValidator.ValidateArgumentNotNull("users", users);

            this.Users = users;
            this.ContractVersion = new Version(2, 0);
        }

        /// <summary>
        /// Gets or sets the list of users.
        /// Can be empty.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<string> Users { get; set; }

        /// <summary>
        /// Gets or sets the server name to which to limit the search.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public string ServerName { get; set; }

    }
}
