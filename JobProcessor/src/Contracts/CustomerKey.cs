/*
 * Data contract with a customer's identity, display name, and consumer credential key and secret.
 * It also has an optional registration flag, site password and encryption method name, which need
 * not be present when read.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class CustomerKey
    {
        [DataMember(IsRequired = true)]
        public string Customer;

        [DataMember(IsRequired = true)]
        public string DisplayName;

        [DataMember(IsRequired = true)]
        public string ConsumerCredentialsKey;

        [DataMember(IsRequired = true)]
        public string ConsumerCredentialsSecret;

        [DataMember(IsRequired = false)]
        public bool IsRegistered;

        [DataMember(IsRequired = false)]
        public string SitePassword;

        [DataMember(IsRequired = false)]
        public string CustomerSecretsEncryptionMethod;
    }
}
