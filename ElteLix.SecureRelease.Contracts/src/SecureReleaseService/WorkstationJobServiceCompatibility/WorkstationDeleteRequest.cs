namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A workstation delete job request
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class WorkstationDeleteRequest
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
        
        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationDeleteRequest"/> class.
        /// </summary>
        public WorkstationDeleteRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationDeleteRequest"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public WorkstationDeleteRequest(string owner)
        {
            // Owner has a protected setter, so outside code can only set it through this
            // constructor. The parameterless constructor leaves it null, and the member is
            // optional on the wire.
            this.Owner = owner;
        }

        #endregion Ctor
    }
}
