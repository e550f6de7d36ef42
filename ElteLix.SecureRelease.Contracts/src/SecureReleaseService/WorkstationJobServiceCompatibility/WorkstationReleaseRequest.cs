namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A workstation release job request
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class WorkstationReleaseRequest
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the job identifier.
        /// </summary>
        /// <value>The job identifier.</value>
        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the device identifier.
        /// </summary>
        /// <value>The device identifier.</value>
        [DataMember(IsRequired = true)]
        public int DeviceIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the job owner.
        /// </summary>
        /// <value>The job owner.</value>
        [DataMember(IsRequired = true)]
        public string Owner { get; set; }


        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkstationReleaseRequest"/> class.
        /// </summary>
        public WorkstationReleaseRequest()
        {
        }

        #endregion Ctor
    }
}
