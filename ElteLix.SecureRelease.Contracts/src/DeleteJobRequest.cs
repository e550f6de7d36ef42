namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Delete a job from the DPE
    /// </summary>
    [Serializable]
    [DataContract(Namespace = Constants.ContractsNamespace)]
    public class DeleteJobRequest : BaseJobOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteJobRequest"/> class.
        /// </summary>
        public DeleteJobRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteJobRequest"/> class.
        /// </summary>
        public DeleteJobRequest(JobInformation jobInformation)
            : this(jobInformation, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteJobRequest"/> class.
        /// </summary>
        public DeleteJobRequest(JobInformation jobInformation, DeviceInformation deviceInformation)
            : base(jobInformation, deviceInformation)
        {
        }
    }
}
