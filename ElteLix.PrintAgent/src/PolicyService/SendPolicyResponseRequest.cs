/*
 * Data contract body for a policy reply, carrying only the required Cancel flag.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.PolicyService
{
    [DataContract]
    public class SendPolicyResponseRequest
    {
        public SendPolicyResponseRequest() { }

        [DataMember(IsRequired=true)]
        public bool Cancel { get; set; }
    }
}
