namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the response to a request to update a job activity.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class JobActivityUpdateStateResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the JobActivityUpdateStateResponse class.
        /// </summary>
        public JobActivityUpdateStateResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the JobActivityUpdateStateResponse class.
        /// </summary>
        /// <param name="jobInformation">Information about the job.</param>
        public JobActivityUpdateStateResponse(JobInformation jobInformation)
        {
            // The job information is stored as given, and null is accepted. The parameterless
            // constructor leaves it null while Warnings is an empty list.
            JobInformation = jobInformation;
        }

        /// <summary>
        /// Gets or sets information about the job.
        /// </summary>
        [DataMember(IsRequired = true)]
        public JobInformation JobInformation { get; set; }
    }
}
