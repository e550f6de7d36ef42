using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Identifies a machine by its Name, which both the serializer (IsRequired) and DataAnnotations
    /// validation ([Required]) demand; host name, address and operating system are optional
    /// strings.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Machine : ILocalMachine
    {
        [DataMember(IsRequired = true), Required]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string IPAddress { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string OperatingSystem { get; set; }
    }
}
