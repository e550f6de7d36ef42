namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Message contract that describes the response to a replace job contents request.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public class ReplaceJobContentsResponse : BaseOperationResponseMessageContract
    {
        /// <summary>
        /// Initializes a ReplaceJobContentsResponse instance.
        /// </summary>
        public ReplaceJobContentsResponse()
        {
            // Responses are stamped as contract version 1.0. The other constructor chains here, so
            // every instance carries it.
            ContractVersion = Constants.InterfaceVersion10;
        }

        /// <summary>
        /// Initializes a new instance of the ReplaceJobContentsResponse class.
        /// </summary>
        /// <param name="jobInformation">Information about the job.</param>
        public ReplaceJobContentsResponse(JobInformation jobInformation)
        : this()
        {
            // This runs after this(), so the version stamp is kept. Null job information is
            // accepted.
            JobInformation = jobInformation;
        }

        /// <summary>
        /// Gets or sets information about the job.
        /// </summary>
        [MessageBodyMember]
        public JobInformation JobInformation { get; set; }
    }
}
