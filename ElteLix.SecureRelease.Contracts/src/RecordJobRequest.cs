using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a request to record a job.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class RecordJobRequest : BaseJobOperationRequestDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="RecordJobRequest"/>.</para>
        /// </summary>
        public RecordJobRequest()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="RecordJobRequest"/>.</para>
        /// </summary>
        /// <param name="jobInformation">Job informaiton.</param>
        public RecordJobRequest(JobInformation jobInformation)
            : base(jobInformation)
        {
        }
    }
}
