/*
 * Abstract request data contract that adds job and device details to the base operation request.
 * Derived requests pick a constructor, and both values are serialized as required data members.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
	/// <summary>
	/// Base job operation request data contract
	/// </summary>
	[Serializable]
	[DataContract(Namespace="http://schemas.evritro.com/SecureRelease/Contracts")]
	public abstract class BaseJobOperationRequestDataContract : BaseOperationRequestDataContract
	{
        protected BaseJobOperationRequestDataContract()
            : base()
        { 
        }

        /// <summary>
        /// Chains to the two-argument constructor with a null device, so DeviceInformation starts
        /// null.
        /// </summary>
        protected BaseJobOperationRequestDataContract(JobInformation jobInformation)
            : this(jobInformation, null)
        {
        }

        protected BaseJobOperationRequestDataContract(JobInformation jobInformation, DeviceInformation deviceInformation) 
            : base()
		{
            this.DeviceInformation = deviceInformation;
			this.JobInformation = jobInformation;
		}

		/// <summary>
		/// IsRequired makes deserialization fail when this element is absent from the incoming
		/// message.
		/// </summary>
		[DataMember(IsRequired = true)]
        public DeviceInformation DeviceInformation { get; set; }

		[DataMember(IsRequired = true)]
		public JobInformation JobInformation { get; set; }
	}
}
