/*
 * Response contract with a job's release outcome: the job id, a success flag and a failure
 * message, each marked required.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using Communications.Contracts;

    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class ReleaseJobCallback : BaseOperationResponseDataContract
    {
        public ReleaseJobCallback()
        {
        }

        /// <summary>
        /// Sets only the identifier; Success stays false and FailureMessage stays null until they
        /// are assigned.
        /// </summary>
        public ReleaseJobCallback(Guid jobIdentifier)
        {
            JobIdentifier = jobIdentifier;
        }

        [DataMember(IsRequired = true)]
        public string FailureMessage { get; set; }

        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        [DataMember(IsRequired = true)]
        public bool Success { get; set; }
    }
}
