/*
 * Holds platform-specific printer diagnostics in separate Windows and Mac members; either one is
 * left out when null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Diagnostics
    {
        [DataMember(EmitDefaultValue = false)]
        public Windows Windows { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Mac Mac { get; set; }
    }
}
