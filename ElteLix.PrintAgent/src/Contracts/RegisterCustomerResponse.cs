namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// RegisterCusteomr response
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class RegisterCustomerResponse
    {
        /// <summary>
        /// Customer, DisplayName and ConsumerCredentials are required, so a response without them
        /// fails to deserialize.
        /// </summary>
        private string customer;
        private string displayName;
        private string registrationCode;
        /// <summary>
        /// The credentials travel as a plain string in the response body, and no format is enforced
        /// here.
        /// </summary>
        private string consumerCredentials;
        private CustomerKeys customerKeys;

        /// <summary>
        /// Gets or sets the identifier of the customer that the print agent is assigned.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Customer
        {
            get { return this.customer; }
            set { this.customer = value; }
        }

        /// <summary>
        /// Gets or sets the display name for the customer.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        /// <summary>
        /// Gets or sets registration code for users.
        /// </summary>
        [DataMember]
        public string RegistrationCode
        {
            get { return this.registrationCode; }
            set { this.registrationCode = value; }
        }

        /// <summary>
        /// Gets or sets the credentials for the consumers to use
        /// when they speak with this customer.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ConsumerCredentials
        {
            get { return this.consumerCredentials; }
            set { this.consumerCredentials = value; }
        }

        /// <summary>
        /// Gets or sets the public key for the agent to use
        /// when the agent speaks with this customer.
        /// </summary>
        [DataMember(IsRequired = false)]
        public CustomerKeys CustomerKeys
        {
            get { return this.customerKeys; }
            set { this.customerKeys = value; }
        }
    }
}
