/*
 * Carries one named SNMPv3 setting as plain strings: an identifier, a name, a user name,
 * authentication and privacy protocols with their passwords, and a context name. The first three
 * members are both required and not emitted at default, so they must be set before serializing.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class SnmpV3Configuration
    {
        private string configurationGuid;
        private string configurationName;
        private string username;
        private string authenticationProtocol;
        private string authenticationPassword;
        private string privacyProtocol;
        private string privacyPassword;
        private string contextName;

        /// <summary>
        /// With EmitDefaultValue = false and IsRequired = true together, the serializer throws on
        /// writing this member as null instead of quietly omitting it. The same holds for
        /// ConfigurationName and Username.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string ConfigurationGuid
        {
            get { return this.configurationGuid; }
            set { this.configurationGuid = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string ConfigurationName
        {
            get { return this.configurationName; }
            set { this.configurationName = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }

        /// <summary>
        /// The protocol and password fields are optional, so an entry may carry only a user name,
        /// and no check here pairs each protocol with its password.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string AuthenticationProtocol
        {
            get { return this.authenticationProtocol; }
            set { this.authenticationProtocol = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string AuthenticationPassword
        {
            get { return this.authenticationPassword; }
            set { this.authenticationPassword = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string PrivacyProtocol
        {
            get { return this.privacyProtocol; }
            set { this.privacyProtocol = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string PrivacyPassword
        {
            get { return this.privacyPassword; }
            set { this.privacyPassword = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string ContextName
        {
            get { return this.contextName; }
            set { this.contextName = value; }
        }
    }
}
