namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// Represents the device activity.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class DevicePrintActivity
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the device id.
        /// </summary>
        /// <value>The device id.</value>
        [DataMember(IsRequired = true)]
        public int DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the device display name.
        /// </summary>
        /// <value>The device display name.</value>
        [DataMember(IsRequired = true)]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the usage count.
        /// </summary>
        /// <value>The usage count.</value>
        [DataMember(IsRequired = true)]
        public int UsageCount { get; set; }

        /// <summary>
        /// Gets or sets the name of the owning server.
        /// </summary>
        /// <value>The name of the owning server.</value>
        [DataMember(IsRequired = false)]
        public string OwningServer { get; set; }

        /// <summary>
        /// Gets or sets the last updated time.
        /// </summary>
        /// <value>The last updated time.</value>
        [DataMember(IsRequired = true)]
        public DateTime LastUpdatedTime { get; set; }

        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="DevicePrintActivity"/> class.
        /// </summary>
        public DevicePrintActivity()
        {
        }

        #endregion Ctor
    }
}
