namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a request to convert a job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ConvertJobRequest : BaseJobOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the ConvertJobRequest class.
        /// </summary>
        public ConvertJobRequest()
        : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ConvertJobRequest class
        /// </summary>
        /// <param name="jobInformation">The job information.</param>
        public ConvertJobRequest(JobInformation jobInformation)
        : base(jobInformation)
        {
        }
    }
}
