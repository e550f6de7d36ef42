using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.PrintAgent;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common
{
    /// <summary>
    /// The agent's registration with the MPS server. Registering sends the customer's registration
    /// code to <c>&lt;ServerUrl&gt;/AgentRegistration</c>; the answer (agent GUID, credentials,
    /// customer) and the customer keys are kept encrypted in the registration folder
    /// (<c>Registration.dat</c>, <c>CustomerKeys.dat</c>). Saving signals the global
    /// RegisteredEvent the agent service waits on.
    /// </summary>
    public sealed class AgentRegistration
    {
        public const string RegisteredEventName = "Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-RegisteredEvent";

        private RegistrationData data = new RegistrationData();

        public bool IsRegistered { get; private set; }

        public string RegistrationCode => this.data.RegistrationCode;

        public string AgentGuid => this.data.AgentGuid;

        public string Username => this.data.Username;

        public string Password => this.data.Password;

        public string CustomerId => this.data.CustomerId;

        public string CustomerName => this.data.CustomerName;

        public bool IsBlueprint => this.data.IsBlueprint;

        public CustomerKeys CustomerKeys { get; private set; }

        private static string RegistrationFile => Path.Combine(AgentConfiguration.AgentConfiguration.Instance.Product.RegistrationPath, "Registration.dat");

        private static string CustomerKeysFile => Path.Combine(AgentConfiguration.AgentConfiguration.Instance.Product.RegistrationPath, "CustomerKeys.dat");

        /// <summary>
        /// Loads the saved registration and customer keys; true when the agent is registered.
        /// </summary>
        public bool TryLoadRegistration()
        {
            try
            {
                if (File.Exists(RegistrationFile))
                {
                    this.data = Utility.LoadFromFile<RegistrationData>(RegistrationFile, true);
                    this.IsRegistered = !string.IsNullOrEmpty(this.data.AgentGuid);
                    this.TryLoadCustomerKeys();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[AgentRegistration] (TryLoadRegistration) Failed to load the registration. {0}", ex.Message);
                this.IsRegistered = false;
            }

            return this.IsRegistered;
        }

        /// <summary>
        /// Loads what is saved so a new registration can start from it.
        /// </summary>
        public void PrepareForRegistration()
        {
            this.TryLoadRegistration();
        }

        /// <summary>
        /// Registers the agent with the server; throws when the server refuses or cannot be reached.
        /// </summary>
        public void Register(string registrationCode, CustomerKeys customerKeys)
        {
            if (string.IsNullOrEmpty(registrationCode))
            {
                throw new ArgumentException("Registration code is required.", nameof(registrationCode));
            }

            var request = new AgentRegistrationRequest
            {
                RegistrationCode = registrationCode,
                MachineName = Environment.MachineName,
                AgentVersion = AgentConfiguration.AgentConfiguration.Instance.Product.Version?.ToString(),
                SiteKeyHash = HashSiteKey(customerKeys?.SiteKey),
            };

            AgentRegistrationResponse response = CallRegistrationService(service => service.Register(request));
            if (response == null || string.IsNullOrEmpty(response.AgentGuid))
            {
                throw new InvalidOperationException("The server did not register the agent.");
            }

            this.data = new RegistrationData
            {
                RegistrationCode = registrationCode,
                AgentGuid = response.AgentGuid,
                Username = response.Username,
                Password = response.Password,
                CustomerId = response.CustomerId,
                CustomerName = response.CustomerName,
                IsBlueprint = response.IsBlueprint,
                Apis = response.Apis,
            };
            this.CustomerKeys = customerKeys ?? this.CustomerKeys;
            this.IsRegistered = true;
            Logger.Log("[AgentRegistration] (Register) Agent registered as '{0}' for customer '{1}'.", this.AgentGuid, this.CustomerName);
        }

        public void SaveCustomerKeys()
        {
            if (this.CustomerKeys != null)
            {
                Utility.SaveToFile(this.CustomerKeys, CustomerKeysFile, true);
            }
        }

        public void SaveRegistration()
        {
            Utility.SaveToFile(this.data, RegistrationFile, true);
            using (var registeredEvent = Utility.CreateSecuredEvent(RegisteredEventName))
            {
                registeredEvent.Set();
            }
        }

        /// <summary>
        /// Makes sure the customer keys are loaded; false when there are none.
        /// </summary>
        public bool AcquireCustomerKeysWhenMissing()
        {
            return this.CustomerKeys != null || this.TryLoadCustomerKeys();
        }

        /// <summary>
        /// The public endpoints of the server; <paramref name="refresh"/> asks the server again (and
        /// keeps the answer), else the ones received at registration are returned.
        /// </summary>
        public IList<Api> GetPublicApis(bool refresh)
        {
            if (refresh && this.IsRegistered)
            {
                this.data.Apis = CallRegistrationService(service => service.GetPublicApis(this.AgentGuid));
                Utility.SaveToFile(this.data, RegistrationFile, true);
            }

            return (this.data.Apis ?? new Api[0]).ToList();
        }

        /// <summary>
        /// True when a customer secret file is in the V1 format (the print agent's customer-secret
        /// header), which needs the site encryption key (password).
        /// </summary>
        public static bool IsCustomerSecretV1Encrypted(byte[] content)
        {
            byte[] magic = SecurityUtil.CustomerSecretV1HeaderMagic;
            return content != null && content.Length > magic.Length && content.Take(magic.Length).SequenceEqual(magic);
        }

        /// <summary>
        /// Decrypts a legacy customer secret file (no header, the product's legacy key), with the print agent's code.
        /// </summary>
        public static byte[] DecryptLegacyMPSCustomerSecret(byte[] content)
        {
            return SecurityUtil.LegacyDecryptMPSCustomerSecret(content);
        }

        /// <summary>
        /// Decrypts a V1 customer secret file with the site encryption key, with the print agent's code.
        /// </summary>
        public static byte[] DecryptMPSCustomerSecretV1(string password, byte[] content)
        {
            return SecurityUtil.DecryptCustomerSecretV1(content, password);
        }

        private bool TryLoadCustomerKeys()
        {
            try
            {
                if (File.Exists(CustomerKeysFile))
                {
                    this.CustomerKeys = Utility.LoadFromFile<CustomerKeys>(CustomerKeysFile, true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[AgentRegistration] (TryLoadCustomerKeys) Failed to load the customer keys. {0}", ex.Message);
            }

            return this.CustomerKeys != null;
        }

        private static string HashSiteKey(string siteKey)
        {
            if (string.IsNullOrEmpty(siteKey))
            {
                return null;
            }

            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(siteKey)));
            }
        }

        private static T CallRegistrationService<T>(Func<IAgentRegistrationService, T> call)
        {
            var communication = AgentConfiguration.AgentConfiguration.Instance.Communication;
            if (communication.Proxy.ProxyType == ProxyType.CustomWebProxy)
            {
                communication.Proxy.ConfigureCustomWebProxy();
            }

            using (var channels = new ChannelManager<IAgentRegistrationService>(
                communication.ServerUrl.TrimEnd('/') + "/AgentRegistration",
                communication.EnforceCertificateValidation,
                null,
                null,
                communication.Proxy.ProxyType != ProxyType.None))
            {
                var channel = channels.GetChannel();
                T result = call(channel);
                channels.PoolChannel(channel);
                return result;
            }
        }

        [DataContract(Name = "Registration", Namespace = AgentDataContract.Namespace)]
        private sealed class RegistrationData
        {
            [DataMember] public string RegistrationCode { get; set; }
            [DataMember] public string AgentGuid { get; set; }
            [DataMember] public string Username { get; set; }
            [DataMember] public string Password { get; set; }
            [DataMember] public string CustomerId { get; set; }
            [DataMember] public string CustomerName { get; set; }
            [DataMember] public bool IsBlueprint { get; set; }
            [DataMember] public Api[] Apis { get; set; }
        }
    }
}
