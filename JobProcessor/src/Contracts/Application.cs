/*
 * Data contract for an application: a required name, and a description that is left out of the
 * output when null.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Application
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Description { get; set; }
    }
}
