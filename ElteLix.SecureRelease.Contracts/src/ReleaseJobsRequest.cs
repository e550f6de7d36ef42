using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a request to release a batch of jobs.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ReleaseJobsRequest : BaseBatchJobOperationRequestDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="ReleaseJobsRequest"/>.</para>
        /// </summary>
        public ReleaseJobsRequest()
        {
        }
      
        /// <summary>
        /// <para>Initializes a new instance of <see cref="ReleaseJobsRequest"/>.</para>
        /// </summary>
        /// <param name="jobs">The job information.</param>
        /// <param name="deviceInformation">The device information.</param>
        public ReleaseJobsRequest(IList<JobInformation> jobs, DeviceInformation deviceInformation)
            : base(jobs, deviceInformation)
        {
        }
    }
}
