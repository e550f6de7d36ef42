/*
 * Names a share on a server; both parts are required by the serializer and by DataAnnotations
 * validation.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ServerShare
    {
        [DataMember(IsRequired = true), Required]
        public Server Server { get; set; }
        [DataMember(IsRequired = true), Required]
        public string ShareName { get; set; }
    }
}
