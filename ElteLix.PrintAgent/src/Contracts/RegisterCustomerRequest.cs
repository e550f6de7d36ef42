namespace ElteLix.PrintAgent.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// RegisterCustomer request
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class RegisterCustomerRequest
    {
        private int version;
        private string registrationCode;
        /// <summary>
        /// The field, not the property, is the data member, so the enum is sent as its name and the
        /// wire name stays AgentType.
        /// </summary>
        [DataMember(IsRequired = true, Name = "AgentType")]
        private string agentType;
        /// <summary>
        /// This member is required, so it must be present on the wire even when its value is null.
        /// </summary>
        private CustomerKeys customerKeys;

        /// <summary>
        /// Gets or sets the version of the API that the print agent is using.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        /// <summary>
        /// Gets or sets the registration code that was used to create the print agent.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string RegistrationCode
        {
            get { return this.registrationCode; }
            set { this.registrationCode = value; }
        }

        /// <summary>
        /// Gets or sets the type of agent
        /// </summary>
        public PrintAgentType AgentType
        {
            get
            {
                // The parse ignores case and throws when the name is not a PrintAgentType or the
                // field is null, such as after building an object without setting AgentType.
                return (PrintAgentType)Enum.Parse(typeof(PrintAgentType), this.agentType, true);
            }
            set
            {
                this.agentType = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the public and private keys for the agent
        /// used when the server communicates with the agent.
        /// </summary>
        [DataMember(IsRequired = true)]
        public CustomerKeys CustomerKeys
        {
            get { return this.customerKeys; }
            set { this.customerKeys = value; }
        }
    }
}
