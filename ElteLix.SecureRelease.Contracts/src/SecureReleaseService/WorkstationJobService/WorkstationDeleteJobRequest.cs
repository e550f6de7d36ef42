namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// Workstation request to delete a job.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts/WorkstationJobService")]
    [Serializable]
    public class WorkstationDeleteJobRequest : BaseDataContract
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the job identifier.
        /// </summary>
        /// <value>The job identifier.</value>
        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        [DataMember(IsRequired = false)]
        public string Owner { get; protected set; }

        /// <summary>
        /// Gets or sets the name of the owning server.
        /// </summary>
        /// <value>The name of the owning server.</value>
        [DataMember(IsRequired = false, Order = 2)]
        public string OwningServerName { get; set; }
        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationDeleteJobRequest"/> class.
        /// </summary>
        public WorkstationDeleteJobRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationDeleteJobRequest"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public WorkstationDeleteJobRequest(string owner)
        {
            // Owner has a protected setter, so this constructor is the only way for outside code
            // to set it. The parameterless constructor leaves Owner null, which is allowed because
            // both Owner and OwningServerName are optional on the wire.
            this.Owner = owner;
        }

        #endregion Ctor
    }
}
