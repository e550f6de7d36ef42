/*
 * Reports three required facts about an installation; since it is an int, NumberOfPrintServers is
 * still written when it is 0.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class JalvitorEnvironment
    {
        [DataMember(IsRequired = true)]
        public string CustomerName { get; set; }
        [DataMember(IsRequired = true)]
        public string ProductVersion { get; set; }
        [DataMember(IsRequired = true)]
        public int NumberOfPrintServers { get; set; }
    }
}
