using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes the job to update.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class UpdateJobRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// Leaves JobInformation null. A received message without it fails to deserialize because
        /// the member is required.
        /// </summary>
        public UpdateJobRequest()
        {
        }

        public UpdateJobRequest(JobInformation jobInformation)
        {
            this.JobInformation = jobInformation;
        }

        /// <summary>
        /// Gets or sets the job information containing the fields for updation.
        /// </summary>
        [DataMember(IsRequired = true)]
        public JobInformation JobInformation { get; set; }
    }
}
