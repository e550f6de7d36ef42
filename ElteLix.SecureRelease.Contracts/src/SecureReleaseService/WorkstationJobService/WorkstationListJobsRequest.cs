namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// A workstation list jobs request.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts/WorkstationJobService")]
    [Serializable]
    public class WorkstationListJobsRequest : BaseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationListJobsRequest"/> class.
        /// </summary>
        public WorkstationListJobsRequest()
        {
            // Logging is on by default, and the protected setter stops outside code from turning
            // it off. A deserialized request skips this constructor and takes the required value
            // from the message. IncludeRemoteJobs is optional with Order 2, so a sender that omits
            // it leaves it false.
            this.LogToEventLog = true;
        }

        /// <summary>
        /// Gets or sets the owner of the jobs.
        /// </summary>
        /// <value>The owner.</value>
        [DataMember(IsRequired = true)]
        public string Owner { get; set; }

        /// <summary>
        /// Gets a value indicating whether the operation should be logged to event log.
        /// </summary>
        /// <value>
        /// <c>true</c> if [log to event log]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(IsRequired = true)]
        public bool LogToEventLog { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include jobs from remote servers.
        /// </summary>
        /// <value>
        /// <c>true</c> if [include remote jobs]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Order = 2, IsRequired = false)]
        public bool IncludeRemoteJobs { get; set; }
    }
}
