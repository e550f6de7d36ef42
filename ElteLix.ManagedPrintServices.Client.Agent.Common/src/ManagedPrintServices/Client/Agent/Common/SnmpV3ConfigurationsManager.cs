using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration
{
    /// <summary>
    /// The SNMPv3 credential sets in use by the agent. Passwords travel to and from the server
    /// RSA-encrypted (OAEP, base64) with the customer's key pair from the registration.
    /// </summary>
    public sealed class SnmpV3ConfigurationsManager
    {
        private readonly object lockObj = new object();
        private CustomerKeys customerKeys;
        private SnmpV3Configurations current;

        private SnmpV3ConfigurationsManager()
        {
        }

        public static SnmpV3ConfigurationsManager Instance { get; } = new SnmpV3ConfigurationsManager();

        public SnmpV3Configurations Current
        {
            get
            {
                lock (this.lockObj)
                {
                    return this.current;
                }
            }
        }

        /// <summary>
        /// True when the registration holds the customer's RSA key.
        /// </summary>
        public bool HasCustomerKeys => !string.IsNullOrEmpty(this.CustomerKeys?.PrivateKey);

        /// <summary>
        /// The registration's customer keys, read again while the agent has none.
        /// </summary>
        private CustomerKeys CustomerKeys => this.customerKeys ?? (this.customerKeys = LoadCustomerKeys());

        /// <summary>
        /// Replaces the configurations in use (null: none).
        /// </summary>
        public void SetCurrent(SnmpV3Configurations configurations)
        {
            lock (this.lockObj)
            {
                this.current = configurations;
            }
        }

        public void RsaEncryptPasswords(SnmpV3Configurations configurations)
        {
            this.Transform(configurations, (rsa, text) => Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true)));
        }

        public void RsaDecryptPasswords(SnmpV3Configurations configurations)
        {
            this.Transform(configurations, (rsa, text) => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(text), true)));
        }

        /// <summary>
        /// A configuration is usable when it names a user and its protocols are known, with a
        /// password for each protocol in use (privacy needs authentication).
        /// </summary>
        public static bool Validate(SnmpV3Configuration configuration)
        {
            if (configuration == null || string.IsNullOrEmpty(configuration.ConfigurationGuid) || string.IsNullOrEmpty(configuration.Username))
            {
                return false;
            }

            bool knownAuthentication = Enum.TryParse(string.IsNullOrEmpty(configuration.AuthenticationProtocol) ? "None" : configuration.AuthenticationProtocol, out AuthenticationProtocol authentication);
            bool knownPrivacy = Enum.TryParse(string.IsNullOrEmpty(configuration.PrivacyProtocol) ? "None" : configuration.PrivacyProtocol, out PrivacyProtocol privacy);
            return knownAuthentication && knownPrivacy
                && (authentication == AuthenticationProtocol.None || !string.IsNullOrEmpty(configuration.AuthenticationPassword))
                && (privacy == PrivacyProtocol.None || (authentication != AuthenticationProtocol.None && !string.IsNullOrEmpty(configuration.PrivacyPassword)));
        }

        private void Transform(SnmpV3Configurations configurations, Func<RSACryptoServiceProvider, string, string> transform)
        {
            if (configurations?.Configurations == null || !configurations.Configurations.Any())
            {
                return;
            }

            if (!this.HasCustomerKeys)
            {
                throw new InvalidOperationException("The customer keys are not loaded.");
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(this.CustomerKeys.PrivateKey);
                foreach (var configuration in configurations.Configurations)
                {
                    if (!string.IsNullOrEmpty(configuration.AuthenticationPassword))
                    {
                        configuration.AuthenticationPassword = transform(rsa, configuration.AuthenticationPassword);
                    }

                    if (!string.IsNullOrEmpty(configuration.PrivacyPassword))
                    {
                        configuration.PrivacyPassword = transform(rsa, configuration.PrivacyPassword);
                    }
                }
            }
        }

        private static CustomerKeys LoadCustomerKeys()
        {
            var registration = new AgentRegistration();
            if (!registration.TryLoadRegistration() || !registration.AcquireCustomerKeysWhenMissing())
            {
                Logger.Log("[SnmpV3ConfigurationsManager] No customer keys: SNMPv3 passwords cannot be exchanged with the server.");
            }

            return registration.CustomerKeys;
        }
    }
}
