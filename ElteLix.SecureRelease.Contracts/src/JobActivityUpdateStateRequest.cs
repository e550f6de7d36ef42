namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a request to update the state of a job activity.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class JobActivityUpdateStateRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the JobActivityUpdateStateRequest class.
        /// </summary>
        public JobActivityUpdateStateRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the JobActivityUpdateStateRequest class.
        /// </summary>
        /// <param name="jobIdentifier">The identifier of the job.</param>
        /// <param name="activity">The activity to update.</param>
        /// <param name="step">The step to update.</param>
        /// <param name="message">The message to place against the activity.</param>
        public JobActivityUpdateStateRequest(Guid jobIdentifier, string activity, string step, string message)
        : this(jobIdentifier, (string)null, activity, step, JobActivityState.InProgress, message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the JobActivityUpdateStateRequest class.
        /// </summary>
        /// <param name="jobIdentifier">The identifier of the job.</param>
        /// <param name="activity">The activity to update.</param>
        /// <param name="step">The step to update.</param>
        /// <param name="state">The state to set the activity step to.</param>
        /// <param name="message">The message to place against the activity.</param>
        public JobActivityUpdateStateRequest(Guid jobIdentifier, string activity, string step, JobActivityState state, string message)
        : this(jobIdentifier, (string)null, activity, step, state, message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the JobActivityUpdateStateRequest class.
        /// </summary>
        /// <param name="jobIdentifier">The identifier of the job.</param>
        /// <param name="owningServerName">The name of the server that owns the job (may be null if unknown)</param>
        /// <param name="activity">The activity to update.</param>
        /// <param name="step">The step to update.</param>
        /// <param name="state">The state to set the activity step to.</param>
        /// <param name="message">The message to place against the activity.</param>
        public JobActivityUpdateStateRequest(Guid jobIdentifier, string owningServerName, string activity, string step, JobActivityState state, string message)
        {
            // Nothing is validated here. OwningServerName may be null even though it is a required
            // member. The shorter overloads pass a null owning server, and the four-argument one
            // passes JobActivityState.InProgress. JobInformation is never set by a constructor and
            // has no DataMember, so it is not part of the data contract and a receiver sees it as
            // null.
            JobIdentifier = jobIdentifier;
            OwningServerName = owningServerName;
            Activity = activity;
            Step = step;
            State = state;
            Message = message;
        }

        /// <summary>
        /// Gets or sets the identifier of the job.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the name of the server currently owning the job (if known).
        /// </summary>
        [DataMember(IsRequired = true)]
        public string OwningServerName { get; set; }

        /// <summary>
        /// Gets or sets the activity to update.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Activity { get; set; }

        /// <summary>
        /// Gets or sets the step to update.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Step { get; set; }

        /// <summary>
        /// Gets or sets the state to set the activity step to.
        /// </summary>
        [DataMember(IsRequired = true)]
        public JobActivityState State { get; set; }

        /// <summary>
        /// Gets or sets the message to update the activity.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets information about the job being updated.
        /// </summary>
        /// <remarks>This information is only used server-side in the gateway.. when the job information is sent to the gateway, this property is always set to null
        /// to save the gateway from having to retrieve the job again.</remarks>
        public JobInformation JobInformation { get; set; }
    }
}
