namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A contract for the service to get release information about the current job
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class ReleaseCallback
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the job identifier.
        /// </summary>
        /// <value>The job identifier.</value>
        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the job release succeeded.
        /// </summary>
        /// <value><c>true</c> if succeeded; otherwise, <c>false</c>.</value>
        [DataMember(IsRequired = true)]
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the failure message.
        /// </summary>
        /// <value>The failure message.</value>
        [DataMember]
        public string FailureMessage { get; set; }

        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseCallback"/> class.
        /// </summary>
        public ReleaseCallback()
        {
        }

        #endregion Ctor
    }
}
