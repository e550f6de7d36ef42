/*
 * Answers an agent report with optional downloads and an optional action, each left out of the
 * payload when null.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ReportAgentResponse
    {
        [DataMember(EmitDefaultValue = false)]
        public AgentDownload[] Downloads { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public AgentAction Action { get; set; }
    }
}
