namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// A workstation release job request
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts/WorkstationJobService")]
    [Serializable]
    public class WorkstationReleaseJobRequest : BaseDataContract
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
        /// Initializes a new instance of the <see cref="WorkstationReleaseJobRequest"/> class.
        /// </summary>
        public WorkstationReleaseJobRequest()
        {
        }

        #endregion Ctor
    }
}
