using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// The response message containing information about updated job.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class UpdateJobResponse : BaseOperationResponseDataContract
    {
        public UpdateJobResponse()
        {
        }

        /// <summary>
        /// The job is stored by reference with no null check, so a null job is accepted here.
        /// </summary>
        public UpdateJobResponse(JobInformation jobInformation)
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
