using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a request to notify job status.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class NotifyOperationStatusRequest : BaseJobOperationRequestDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="NotifyOperationStatusRequest"/>.</para>
        /// </summary>
        public NotifyOperationStatusRequest()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="NotifyOperationStatusRequest"/>.</para>
        /// </summary>
        /// <param name="jobInformation">The job information</param>
        /// <param name="operation">The operation.</param>
        /// <param name="status">The status.</param>
        /// <param name="message">The completion message.</param>
        public NotifyOperationStatusRequest(JobInformation jobInformation, NotifiableJobOperation operation, OperationStatus status, string message)
            : base(jobInformation)
        {
            // The parameterless constructor leaves Operation, OperationStatus and StatusMessage at
            // their defaults. This overload passes no device to the base.
            this.Operation = operation;
            this.OperationStatus = status;
            this.StatusMessage = message;
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="NotifyOperationStatusRequest"/>.</para>
        /// </summary>
        /// <param name="jobInformation">The job information.</param>
        /// <param name="deviceInformation">The device information.</param>
        /// <param name="operation">The job operation related to the status.</param>
        /// <param name="status">The status.</param>
        /// <param name="message">The completion message.</param>
        public NotifyOperationStatusRequest(JobInformation jobInformation, DeviceInformation deviceInformation, NotifiableJobOperation operation, OperationStatus status, string message)
            : base(jobInformation, deviceInformation)
        {
            // The assignments are the same as in the overload above; only the base call differs by
            // adding the device. Keep both overloads in step when adding a member.
            this.Operation = operation;
            this.OperationStatus = status;
            this.StatusMessage = message;
        }

        /// <summary>
        /// <para>Gets or sets the operation.</para>
        /// </summary>
        [DataMember(IsRequired=true)]
        public NotifiableJobOperation Operation { get; set; }

        /// <summary>
        /// <para>Gets or sets the status.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public OperationStatus OperationStatus { get; set; }

        /// <summary>
        /// <para>Gets or sets the status message.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public string StatusMessage { get; set; }
    }
}
