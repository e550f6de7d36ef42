namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// The completion response to both the release station and the destination station. This does not imply success or failure, and therefore
    /// information will be stored in the body to reflect the result. 
    /// </summary>
    [Serializable]
    [MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class TransferJobResponse : BaseJobStreamResponse
    {
        /// <summary>
        /// Passes null job information to the base.
        /// </summary>
        public TransferJobResponse()
            : this(null)
        {
        }

        public TransferJobResponse(JobInformation jobInformation)
            : base(jobInformation)
        {
            // Runs after the base constructor, so 4.2 replaces any version the base assigned.
            ContractVersion = new Version(4, 2);
        }
    }
}
