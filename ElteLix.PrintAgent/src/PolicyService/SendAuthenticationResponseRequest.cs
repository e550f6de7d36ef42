/*
 * Data contract body for an authentication reply; both the user-supplied id and the password are
 * required members.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.PolicyService
{
    [DataContract]
    public class SendAuthenticationResponseRequest
    {
        public SendAuthenticationResponseRequest() { }

        [DataMember(IsRequired = true)]
        public string userSuppliedId { get; set; }

        [DataMember(IsRequired = true)]
        public string password { get; set; }
    }
}
