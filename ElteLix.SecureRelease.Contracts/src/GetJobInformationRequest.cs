/*
 * Asks for the information on one job identified by a Guid, optionally naming the server that owns
 * it. It is a request data contract stamped version 4.2.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class GetJobInformationRequest : BaseOperationRequestDataContract
    {
        public GetJobInformationRequest()
        {
            ContractVersion = new Version(4, 2);
        }

        /// <summary>
        /// Passes a null owning server to the two-argument constructor. Every construction path
        /// therefore ends at the parameterless constructor that sets version 4.2.
        /// </summary>
        public GetJobInformationRequest(Guid jobIdentifier)
        : this(jobIdentifier, null)
        {
        }

        public GetJobInformationRequest(Guid jobIdentifier, string owningServerName)
        : this()
        {
            JobIdentifier = jobIdentifier;
            OwningServerName = owningServerName;
        }

        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        [DataMember(IsRequired = true)]
        public string OwningServerName { get; set; }
    }
}
