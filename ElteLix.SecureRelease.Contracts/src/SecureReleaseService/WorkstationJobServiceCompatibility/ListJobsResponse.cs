namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The response to a <see cref="ListJobsRequest"/> command
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class ListJobsResponse
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the jobs.
        /// </summary>
        /// <value>The jobs.</value>
        [DataMember(IsRequired = true)]
        public IEnumerable<JobInformation> AvailableJobs { get; set; }

        /// <summary>
        /// Gets or sets the device activities.
        /// </summary>
        /// <value>The available devices.</value>
        [DataMember(IsRequired = true)]
        public IEnumerable<DevicePrintActivity> ReleaseTargets { get; set; }

        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ListJobsResponse"/> class.
        /// </summary>
        public ListJobsResponse()
        {
        }

        #endregion Ctor
    }
}
