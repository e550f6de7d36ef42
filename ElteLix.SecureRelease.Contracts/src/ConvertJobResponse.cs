namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the response to a request to convert a job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ConvertJobResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the ConvertJobResponse class.
        /// </summary>
        public ConvertJobResponse()
        {
        }
    }
}
