namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Message contract that describes the response to a new job request.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public class AddJobResponse : BaseOperationResponseMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the AddJobResponse class.
        /// </summary>
        public AddJobResponse()
        {
            // Version 2.0 is set here, and the other constructor chains to this one, so every
            // instance carries it.
            ContractVersion = Constants.InterfaceVersion20;
        }

        /// <summary>
        /// Initializes a new instance of the AddJobResponse class.
        /// </summary>
        /// <param name="jobInformation">Job information returned.</param>
        public AddJobResponse(JobInformation jobInformation)
            : this()
        {
            // This runs after this(), so the version stamp stays in place. Null job information is
            // accepted.
            JobInformation = jobInformation;
        }

        /// <summary>
        /// Gets or sets information about the new job.
        /// </summary>
        [MessageBodyMember]
        public JobInformation JobInformation { get; set; }
    }
}
