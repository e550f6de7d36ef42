/*
 * Data contract for a job's cost: a required paid flag and a nullable cost that is written even
 * when null, since EmitDefaultValue keeps its default.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Costing
    {
        [DataMember(IsRequired = true)]
        [Required]
        public bool Paid { get; set; }

        [DataMember]
        public decimal? Cost { get; set; }
    }
}
