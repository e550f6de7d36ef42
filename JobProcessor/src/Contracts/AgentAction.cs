/*
 * Names one action as a single required string, so reading fails when the Name element is absent.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class AgentAction
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; }
    }
}
