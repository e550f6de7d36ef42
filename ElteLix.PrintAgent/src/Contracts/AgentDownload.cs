/*
 * Describes one downloadable agent package as a data contract: its kind, version, target version
 * text and link. The version travels as a string under the name "Version", and a converting
 * property exposes it as a System.Version.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class AgentDownload
    {
        private AgentDownloadType type;
        [DataMember(IsRequired = true, Name = "Version")]
        private string versionString;
        private string appliesToVersion;
        private string downloadLink;

        [DataMember(IsRequired = true)]
        public AgentDownloadType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        public Version Version
        {
            get
            {
                // Null or empty text gives null, and other text goes to the Version constructor,
                // which throws on text like "abc".
                return string.IsNullOrEmpty(this.versionString) ? null : new Version(this.versionString);
            }
            set
            {
                this.versionString = value == null ? null : value.ToString();
            }
        }

        [DataMember(IsRequired = true)]
        public string AppliesToVersion
        {
            get { return this.appliesToVersion; }
            set { this.appliesToVersion = value; }
        }

        [DataMember(IsRequired = true)]
        public string DownloadLink
        {
            get { return this.downloadLink; }
            set { this.downloadLink = value; }
        }
    }

}
