using System;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// The server's answer to the health report: the downloads (updates) offered to this agent.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class AgentInformationResponse
    {
        [DataMember]
        public AgentDownload[] Downloads { get; set; }
    }

    /// <summary>
    /// A download offered by the server. Same shape as the print agent's AgentDownload,
    /// with this agent's download types.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class AgentDownload
    {
        [DataMember(IsRequired = true)]
        public AgentDownloadType Type { get; set; }

        [DataMember(Name = "Version", IsRequired = true)]
        private string versionString;

        public Version Version
        {
            get
            {
                try { return new Version(this.versionString); }
                catch { return new Version(); }
            }
            set
            {
                if (value == null) { throw new ArgumentNullException(nameof(Version)); }
                this.versionString = value.ToString();
            }
        }

        [DataMember(IsRequired = true)]
        public string AppliesToVersion { get; set; }

        [DataMember(IsRequired = true)]
        public string DownloadLink { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public enum AgentDownloadType
    {
        [EnumMember] Service,
        [EnumMember] MfpSiteServiceMsi,
    }
}
