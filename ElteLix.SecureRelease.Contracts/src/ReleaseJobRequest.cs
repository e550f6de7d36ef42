using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a request to release a job.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    [KnownType(typeof(ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService.CrossServerReleaseJobRequest))]
    public class ReleaseJobRequest : BaseJobOperationRequestDataContract
    {
        /// <summary>
        /// <para>Initializes an <see cref="ReleaseJobRequest"/>.</para>
        /// </summary>
        public ReleaseJobRequest()
            : this(null, null, null)
        {
        }

        /// <summary>
        /// <para>Initializes an <see cref="ReleaseJobRequest"/>.</para>
        /// </summary>
        /// <param name="jobInformation">The job information.</param>
        /// <param name="deviceInformation">The device information.</param>
        /// <param name="pdlFilePath">The path to the PDL file.</param>
        public ReleaseJobRequest(JobInformation jobInformation, DeviceInformation deviceInformation, string pdlFilePath = null)
            : base(jobInformation, deviceInformation)
        {
            // Release requests built here carry contract version 4.2. The parameterless
            // constructor passes null job and device to the base.
            ContractVersion = new Version(4, 2);

            // PdlFilePath is optional and defaults to null.
            PdlFilePath = pdlFilePath;
        }

        /// <summary>
        /// <para>Gets or sets the path to the PDL file.</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public string PdlFilePath { get; set; }
    }
}
