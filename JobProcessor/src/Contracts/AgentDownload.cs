/*
 * Describes one downloadable item: its type, the version it delivers, the version it applies to
 * and a link, all required on the wire.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class AgentDownload
    {
        [DataMember(IsRequired = true)]
        public AgentDownloadType Type { get; set; }

        /// <summary>
        /// The version travels as this string and the Version property converts it, so a payload of
        /// "2.5" reads back as 2.5, while "abc" or a missing string reads back as 0.0 because any
        /// parse failure is caught.
        /// </summary>
        [DataMember(Name = "Version", IsRequired = true)]
        private string versionString;
        public Version Version
        {
            get
            {
                try { return new Version(versionString); }
                catch { return new Version(); }
            }
            set
            {
                // Refusing null keeps the property from storing a null version string.
                if (value == null) { throw new ArgumentNullException("Version"); }
                this.versionString = value.ToString();
            }
        }

        [DataMember(IsRequired = true)]
        public string AppliesToVersion { get; set; }

        [DataMember(IsRequired = true)]
        public string DownloadLink { get; set; }
    }
}
