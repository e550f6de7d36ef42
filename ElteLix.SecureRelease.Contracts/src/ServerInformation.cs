using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes a SecureRelease server, including contact information.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class ServerInformation : BasePropertyStorageDataContract
    {
        public ServerInformation()
            : base()
        {
            // Every other constructor chains here, so instances built in code report contract
            // version 2.0. A serializer that skips constructors does not run this.
            this.ContractVersion = new Version(2, 0);
        }

        public ServerInformation(string name)
            : this(name, null, new ServerVersionData())
        {
        }

        /// <summary>
        /// With no name given, Name becomes the empty string rather than null.
        /// </summary>
        public ServerInformation(ServerContactDetails contactDetails)
            : this(string.Empty, contactDetails, new ServerVersionData())
        {
        }

        public ServerInformation(string name, ServerContactDetails contactDetails)
            : this(name, contactDetails, new ServerVersionData())
        {
        }

        public ServerInformation(ServerContactDetails contactDetails, ServerVersionData versionData)
            : this(string.Empty, contactDetails, versionData)
        {
        }

        public ServerInformation(string name, ServerContactDetails contactDetails, ServerVersionData versionData)
            : this()
        {
            this.Name = name;
            this.ContactDetails = contactDetails;
            this.VersionData = versionData;
        }

        /// <summary>
        /// Name is an optional, later-ordered member, so it defaults to empty rather than staying
        /// null.
        /// </summary>
        protected override void SetDefaultValuesForIntroducedProperties()
        {
            this.Name = string.Empty;
        }

        /// <summary>
        /// Gets or sets the details for contacting a SecureRelease server.
        /// </summary>
        [DataMember(IsRequired = true)]
        public ServerContactDetails ContactDetails { get; set; }

        /// <summary>
        /// Gets or sets information about the server version.
        /// </summary>
        [DataMember(IsRequired = true)]
        public ServerVersionData VersionData { get; set; }

        /// <summary>
        /// Gets or sets the friendly name of the server.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public string Name { get; set; }

    }
}
