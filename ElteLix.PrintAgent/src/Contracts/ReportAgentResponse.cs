/*
 * Answers an agent report with an optional list of AgentDownload entries and an AgentAction,
 * either of which is left out of the message when at its default.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ReportAgentResponse
    {
        private AgentDownload[] downloads;
        private AgentAction action;

        [DataMember(EmitDefaultValue = false)]
        public AgentDownload[] Downloads
        {
            get { return this.downloads; }
            set { this.downloads = value; }
        }

        [DataMember(EmitDefaultValue=false)]
        public AgentAction Action
        {
            get { return this.action; }
            set { this.action = value; }
        }
    }

}
