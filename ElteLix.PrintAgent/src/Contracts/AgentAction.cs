/*
 * Names one agent action for data-contract serialization; deserializing throws when the Name
 * element is missing.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class AgentAction
    {
        string actionName;

        [DataMember(IsRequired = true)]
        public string Name { get { return actionName; } set { actionName = value; } }
   }
}
