/*
 * Page and sheet counts for a job. All are nullable, so an unknown count can be told apart from
 * zero, and each is serialized in the fixed Order, null values included.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Counts
    {
        [DataMember(Order = 0)]
        public int? Copies { get; set; }

        [DataMember(Order = 1)]
        public int? Pages { get; set; }

        [DataMember(Order = 2)]
        public int? PagesBW { get; set; }

        [DataMember(Order = 3)]
        public int? PagesColor { get; set; }

        [DataMember(Order = 4)]
        public int? Sheets { get; set; }
    }
}
