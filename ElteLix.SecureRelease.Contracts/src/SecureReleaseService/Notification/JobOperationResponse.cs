/*
 * Response contract that returns a job's information, marked required, on top of the base response
 * fields.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class JobOperationResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Leaves JobInformation null until it is assigned.
        /// </summary>
        public JobOperationResponse()
        {
        }

        public JobOperationResponse(JobInformation jobInformation)
        {
            JobInformation = jobInformation;
        }

        [DataMember(IsRequired = true)]
        public JobInformation JobInformation { get; set; }
    }
}
