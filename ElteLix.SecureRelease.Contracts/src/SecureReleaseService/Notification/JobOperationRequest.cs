namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// This operation is used to inform the listening clients when a new job exists in the job service.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class JobOperationRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// There is no parameterless constructor. A null argument is stored as given, with no
        /// check.
        /// </summary>
        public JobOperationRequest(JobInformation jobInformation)
        {
            JobInformation = jobInformation;
        }

        [DataMember(IsRequired = true)]
        public JobInformation JobInformation { get; set; }
    }
}
