namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;
    using System;

    /// <summary>
    /// Request usd to PUT new setttings for Printing
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PutSettingsRequest
    {
        /// <summary>
        /// Version is a framework type, so it goes on the wire in the serializer's own shape for
        /// Version, not as a dotted string.
        /// </summary>
        private Version schemaVersion;

        private string userName;

        /// <summary>
        /// The password is a required plain string in the body, and a null value is written out
        /// explicitly rather than skipped.
        /// </summary>
        private string password;

        /// <summary>
        /// The settings travel as one opaque string; this contract puts no structure or size limit
        /// on it.
        /// </summary>
        private string settings;

        /// <summary>
        /// Gets or sets the schema version for this request.  For version validation
        /// and maintenance.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Version SchemaVersion
        {
            get { return this.schemaVersion; }
            set { this.schemaVersion = value; }
        }

        /// <summary>
        /// Gets or sets the user name for this request.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string UserName
        {
            get { return this.userName; }
            set { this.userName = value; }
        }

        /// <summary>
        /// Gets or sets the password for this request.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }

        /// <summary>
        /// Gets or sets settings string that describes the new contents of the printing database.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Settings
        {
            get { return this.settings; }
            set { this.settings = value; }
        }
    }
}
