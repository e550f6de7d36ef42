/*
 * Carries a customer's identity and credentials as public fields, each serialized under the name
 * given in its attribute.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class CustomerKey
	{
		/// <summary>
		/// The first four members are required, so deserializing data that lacks any of them
		/// throws; the last three may be absent.
		/// </summary>
		[DataMember( Name = "Customer", IsRequired = true )]
		public string Customer;

		[DataMember( Name = "DisplayName", IsRequired = true )]
		public string DisplayName;

		[DataMember( Name = "ConsumerCredentialsKey", IsRequired = true )]
		public string ConsumerCredentialsKey;

		[DataMember( Name = "ConsumerCredentialsSecret", IsRequired = true )]
		public string ConsumerCredentialsSecret;

		[DataMember( Name = "IsRegistered", IsRequired = false )]
		public bool IsRegistered;

		[DataMember( Name = "SitePassword", IsRequired = false )]
		public string SitePassword;

		[DataMember( Name = "CustomerSecretsEncryptionMethod", IsRequired = false )]
		public string CustomerSecretsEncryptionMethod;
	}
}
