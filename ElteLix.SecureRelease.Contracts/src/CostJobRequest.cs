/*
 * Asks for the costs of a job on a device by listing the finishing options to price. It extends
 * the job-operation request base with that list, which is a required member on the wire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class CostJobRequest : BaseJobOperationRequestDataContract
    {
        #region Constructors
        public CostJobRequest() : base()
        {
            ContractVersion = new Version(1, 0);
        }

        /// <summary>
        /// This constructor chains to the base and not to this(), so it does not assign version
        /// 1.0. The list is stored by reference, and null is accepted.
        /// </summary>
        public CostJobRequest(JobInformation jobInformation, DeviceInformation deviceInformation, IList<JobFinishingOptions> finishingOptions) : base(jobInformation, deviceInformation)
        {
            FinishingOptions = finishingOptions;
        }
        #endregion

        #region Properties
        [DataMember(IsRequired = true)]
        public IList<JobFinishingOptions> FinishingOptions { get; set; }
        #endregion
    }
}
