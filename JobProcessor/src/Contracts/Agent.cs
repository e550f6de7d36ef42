/*
 * Describes an agent machine as a data contract: identity, network details, operating system,
 * versions, deployment type, status, optional components and timestamps. Enum values and times are
 * stored as strings for serialization. AgentType reads and writes a private string member. The job
 * time and settings time are filled through setters that format a nullable DateTime with
 * RoundTripToString.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Agent : ILocalMachine
    {
        [DataMember(IsRequired = true)]
        public string SchemaVersion { get; set; }

        [DataMember(IsRequired = true)]
        public string Customer { get; set; }

        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Domain { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string IPAddress { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get; set; }

        [DataMember(IsRequired = true)]
        public string OperatingSystem { get; set; }

        /// <summary>
        /// Serialized under the name AgentType and holds the enum member's name as text, not its
        /// number; it is null until AgentType is set or the member is read in.
        /// </summary>
        [DataMember(IsRequired = true, Name = "AgentType")]
        private string agentType;

        [DataMember(IsRequired = true)]
        public string AgentVersion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DeviceCollectionRulesVersion { get; set; }

        [DataMember(IsRequired = true)]
        public string DeploymentType { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SettingsUpdatedTime { get; set; }

        /// <summary>
        /// Being private, this can only be filled through SetLastJobTime, yet it is still
        /// serialized because DataMember applies to private members too.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private string JobTime { get; set; }

        [DataMember(IsRequired = true)]
        public string Status { get; set; }

        /// <summary>
        /// PrintAgent Type (GarnoDorInstallType)
        /// </summary>
        public PrintAgentType AgentType
        {
            get
            {
                // Reading AgentType before a value is set or read in, or with a name
                // PrintAgentType lacks, makes Enum.Parse throw.
                return (PrintAgentType)Enum.Parse(typeof(PrintAgentType), agentType);
            }
            set
            {
                agentType = value.ToString();
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public JalvitorEnvironment JalvitorEnvironment { get; set; }
        
        /// <summary>
        /// Defaults for a freshly built agent; every other required string stays null until the
        /// caller assigns it.
        /// </summary>
        public Agent()
        {
            SchemaVersion = "1.0";
            Status = "OK";
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Component[] Components { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, false is left out of the output, so the member appears only
        /// when it is true.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool SecurePullPrint { get; set; }

        public void SetLastJobTime(DateTime? utc)
        {
            // Null clears the time so the member is omitted; otherwise the value is written in the
            // round-trip "o" format, which keeps the Kind marker.
            JobTime = (utc == null) ? null : utc.Value.RoundTripToString();
        }

        public void SetSettingsUpdatedTime(DateTime? utc)
        {
            // Same conversion as SetLastJobTime, but this target is public and can also be
            // assigned directly as a string.
            this.SettingsUpdatedTime = (utc == null) ? null : utc.Value.RoundTripToString();
        }
    }
}
