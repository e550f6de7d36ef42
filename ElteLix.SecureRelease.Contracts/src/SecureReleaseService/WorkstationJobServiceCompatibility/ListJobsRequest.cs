namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A command to enumerate the print jobs associated with the specified owner
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class ListJobsRequest
    {
        #region Public Members

        /// <summary>
        /// Owner of the jobs to be enumerated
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

        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ListJobsRequest"/> class.
        /// </summary>
        public ListJobsRequest()
        {
            // Logging is on by default, and the protected setter stops outside code from turning
            // it off. On deserialization the constructor is skipped, and the value comes from the
            // required member in the message.
            this.LogToEventLog = true;
        }

        #endregion Ctor
    }
}
