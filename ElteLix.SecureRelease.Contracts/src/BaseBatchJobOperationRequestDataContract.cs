namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Data contract that defines the base request for all batch operations initiated via the Gateway Listener.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseBatchJobOperationRequestDataContract : BaseOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the BaseBatchJobOperationRequestDataContract class
        /// </summary>
        protected BaseBatchJobOperationRequestDataContract()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BaseBatchJobOperationRequestDataContract class
        /// </summary>
        /// <param name="jobs">The jobs to be applied to.</param>
        protected BaseBatchJobOperationRequestDataContract(IList<JobInformation> jobs)
        : this(jobs, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the BaseBatchJobOperationRequestDataContract class
        /// </summary>
        /// <param name="jobs">The jobs to be applied to.</param>
        /// <param name="deviceInformation">The device informationa.</param>
        protected BaseBatchJobOperationRequestDataContract(IList<JobInformation> jobs, DeviceInformation deviceInformation)
        {
            // Neither argument is checked, so null is accepted, and the single-argument
            // constructor passes null device information. The jobs list is stored by reference, so
            // later changes by the caller show here.
            DeviceInformation = deviceInformation;
            Jobs = jobs;
        }

        /// <summary>
        /// Gets or sets the device information.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DeviceInformation DeviceInformation { get; set; }

        /// <summary>
        /// Gets or sets an array of jobs to be applied to.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<JobInformation> Jobs { get; set; }
    }
}
