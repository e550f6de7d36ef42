/*
 * Message-contract counterpart of the job request data contract. The job and device details travel
 * as SOAP message headers instead of body members, and are set through the same constructor chain.
 */
using System;
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts
{
	/// <summary>
	/// Base job operation request message contract
	/// </summary>
	[Serializable]
	[MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
	public abstract class BaseJobOperationRequestMessageContract : BaseOperationRequestMessageContract
	{
        protected BaseJobOperationRequestMessageContract()
            : base()
        { 
        
        }

        /// <summary>
        /// Passes null to the two-argument constructor, so DeviceInformation starts null.
        /// </summary>
        protected BaseJobOperationRequestMessageContract(JobInformation jobInformation)
            : this(jobInformation, null)
        { 
            
        }

        protected BaseJobOperationRequestMessageContract(JobInformation jobInformation, DeviceInformation deviceInformation) 
            : base()
		{
            this.DeviceInformation = deviceInformation;
			this.JobInformation = jobInformation;
		}

		/// <summary>
		/// MustUnderstand obliges the receiving endpoint to process this header; a receiver that
		/// does not recognize it rejects the message with a fault.
		/// </summary>
		[MessageHeader(MustUnderstand = true)]
        public DeviceInformation DeviceInformation { get; set; }

		[MessageHeader(MustUnderstand = true)]
		public JobInformation JobInformation { get; set; }
	}
}
