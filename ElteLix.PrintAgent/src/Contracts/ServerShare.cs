/*
 * Names a share on a server; both the Server and the share name are required, so deserializing
 * throws if either element is absent.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ServerShare
    {
        Server serverShareServer;
        string serverShareShareName;

        [DataMember(IsRequired = true), Required]
        public Server Server { get { return serverShareServer; } set { serverShareServer = value; } }
        [DataMember(IsRequired = true), Required]
        public string ShareName { get { return serverShareShareName; } set { serverShareShareName = value; } }
    }
}
