using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Hostname has no Order, so it is written before IPAddress, whose Order is 0; only IPAddress
    /// is required.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Server
    {
        [DataMember(IsRequired = true, Order = 0)]
        public string IPAddress { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get; set; }
    }
}
