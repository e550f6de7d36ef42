namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// A workstation list jobs response.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts/WorkstationJobService")]
    [Serializable]
    public class WorkstationListJobsResponse : BaseDataContract
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the jobs.
        /// </summary>
        /// <value>The jobs.</value>
        [DataMember(IsRequired = true)]
        public IEnumerable<JobInformation> Jobs { get; set; }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        /// <value>The device.</value>
        [DataMember(IsRequired = true)]
        public IEnumerable<DeviceInformation> Devices { get; set; }

        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationListJobsResponse"/> class.
        /// </summary>
        public WorkstationListJobsResponse()
        {
        }

        #endregion Ctor
    }
}
