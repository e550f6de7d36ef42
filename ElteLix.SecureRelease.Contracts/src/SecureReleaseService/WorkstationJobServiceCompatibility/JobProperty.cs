namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    /// <summary>
    /// A contract to represent a job property
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/Blueprint/Contracts")]
    [Serializable]
    public class JobProperty
    {
        #region Public Members

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type code.
        /// </summary>
        /// <value>The type code.</value>
        [DataMember]
        public TypeCode TypeCode { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [DataMember]
        public object Value { get; set; }

        #endregion Public Members

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="JobProperty"/> class.
        /// </summary>
        public JobProperty()
        {
        }

        #endregion Ctor
    }
}
