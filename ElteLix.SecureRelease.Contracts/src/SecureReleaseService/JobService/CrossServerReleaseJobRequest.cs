namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// Acts as a message contract between a workstation releasing a job
    /// to the requested printer and the node that is storing the job initially.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class CrossServerReleaseJobRequest : ReleaseJobRequest
    {
        /// <summary>
        /// Passes null job and device information. ServerName stays null and ServerPort stays 0.
        /// </summary>
        public CrossServerReleaseJobRequest()
            : this(null, null)
        {
        }

        public CrossServerReleaseJobRequest(JobInformation jobInformation, DeviceInformation deviceInformation)
            : base(jobInformation, deviceInformation, null)
        {
            // Runs after the base constructor, so 2.0 replaces any version the base assigned.
            ContractVersion = new Version(2, 0);
        }

        [DataMember(IsRequired = true)]
        public string ServerName { get; set; }

        [DataMember(IsRequired = true)]
        public int ServerPort { get; set; }

        /// <summary>
        /// Optional Order 2 member, so senders that omit it still deserialize.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public NetworkEndpoint NetworkEndpoint { get; set; }
    }
}
