/*
 * Builds the agent's identity from an agent GUID and a CustomerKey, and builds an HTTP user-agent
 * string from local configuration. Every constructor ends in Init, which checks the GUID and the
 * customer credentials before it stores anything. The secret is kept as UTF-8 bytes, and the site
 * password is kept only as a yes/no flag. The parameterless constructor reads the key from the
 * default agent registration and the GUID from local config. The static Current property loads
 * lazily through TryLoad and retries on each read until a load succeeds.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Registration
{
    public class AgentIdentity : IAgentIdentity
    {
        /// <summary>
        /// Shared instance behind Current. It stays null until a load succeeds or a caller assigns
        /// it.
        /// </summary>
        private static AgentIdentity current;

        /// <summary>
        /// Takes the caller's GUID as given; Init rejects Guid.Empty.
        /// </summary>
        public AgentIdentity(Guid agentId, CustomerKey customerKey)
        {
            Init(agentId, customerKey);
        }

        public AgentIdentity(CustomerKey customerKey)
        {
            // Checked here, before Init, because the customer name is needed to obtain the machine
            // GUID on the next line.
            if (customerKey == null || string.IsNullOrEmpty(customerKey.Customer))
            {
                throw new ArgumentNullException($"{nameof(customerKey)} cannot be null");
            }

            var guid = LocalConfig.Current.PrepareMachineGuid(customerKey.Customer, true);
            Init(guid, customerKey);
        }
        /// <summary>
        /// The default registration is read before any constructor body runs, so its failures reach
        /// the caller directly; TryLoad is what turns them into null.
        /// </summary>
        public AgentIdentity() : this(AgentRegistration.GetDefaultAgentRegistration().CustomerKey)
        { }

        public static AgentIdentity Current
        {
            get {
                // A null from TryLoad leaves the field null, so the next read tries again; a
                // loaded instance is reused until the setter replaces it.
                current = current ?? TryLoad();
                return current;
            }
            set
            {
                // Assigning null forces a fresh TryLoad on the next read.
                current = value;
            }
        }
        /// <summary>
        /// Catches every exception from construction, logs only its message as a warning and
        /// returns null rather than throwing.
        /// </summary>
        public static AgentIdentity TryLoad()
        {
            try
            {
                return new AgentIdentity();
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[{nameof(AgentIdentity)}.{nameof(TryLoad)}] Exception thrown: {ex.Message}");
            }
            return null;
        }

        public static string GetUserAgentString()
        {
            var localConfigInfo = LocalConfig.Current;
            Version localConfigVersion = localConfigInfo.CurrentVersion;
            // Spaces separate product tokens in an HTTP User-Agent header, so they are replaced to
            // keep the product name as one token.
            string productName = BrandingHelper.ProductShortName.Replace(' ', '-');

            var userAgentString = new StringBuilder();
            if (localConfigInfo.PrintAgentType == PrintAgentType.Jalvitor)
            {
                // Jalvitor agents leave the agent type out of the product token.
                userAgentString.AppendFormat(CultureInfo.InvariantCulture, "{0}-{1}/{2}", BrandingHelper.ProductBrand, productName, localConfigVersion);
            }
            else
            {
                // InvariantCulture keeps the formatted text the same whatever the machine's
                // regional settings.
                userAgentString.AppendFormat(CultureInfo.InvariantCulture, "{0}-{1}-{2}/{3}", BrandingHelper.ProductBrand, localConfigInfo.PrintAgentType, productName, localConfigVersion);
            }

            // SettingsLoaded is checked first so that building the string never reads settings
            // that have not been loaded yet.
            if (localConfigInfo.PrintAgentType == PrintAgentType.PrintManager && SettingsManager.Instance.SettingsLoaded)
            {
                var adSchedulingSettings = SettingsManager.Instance.Settings.ActiveDirectoryScheduling;
                if (adSchedulingSettings != null)
                {
                    // The suffix is added when either AD scheduling or automatic directory upload
                    // is on, and left off when both are off.
                    if (adSchedulingSettings.Enabled || adSchedulingSettings.MonitorDirectoryForAutomaticUpload)
                    {
                        userAgentString.Append(" (Print User Info Collector)");
                    }
                }
            }

            return userAgentString.ToString();
        }

        /// <summary>
        /// Runs the checks in order and throws at the first missing value; properties are assigned
        /// only after every check passes.
        /// </summary>
        private void Init(Guid agentId, CustomerKey customerKey)
        {
            if (agentId == Guid.Empty)
            {
                throw new ArgumentException($"{nameof(agentId)} cannot be empty");
            }
            if (customerKey == null)
            {
                throw new ArgumentNullException($"{nameof(customerKey)} cannot be null");
            }
            if (string.IsNullOrEmpty(customerKey.Customer))
            {
                throw new ArgumentException("Customer is missing");
            }
            if (string.IsNullOrEmpty(customerKey.ConsumerCredentialsKey))
            {
                throw new ArgumentException("ConsumerCredentialsKey is missing");
            }
            if (string.IsNullOrEmpty(customerKey.ConsumerCredentialsSecret))
            {
                throw new ArgumentException("ConsumerCredentialsSecret is missing");
            }
            AgentId = agentId.ToString();
            Customer = customerKey.Customer;
            CustomerDisplayName = customerKey.DisplayName;
            ConsumerKey = customerKey.ConsumerCredentialsKey;
            // Stored as UTF-8 bytes, so "abc" becomes 3 bytes and non-ASCII characters take 2 to 4
            // bytes each.
            ConsumerSecret = Encoding.UTF8.GetBytes(customerKey.ConsumerCredentialsSecret);
            // Only whether a site password exists is kept; its value is not stored on the
            // identity.
            HasSitePassword = !string.IsNullOrEmpty(customerKey.SitePassword);
        }

        public string Customer { get; private set; }
        public string CustomerDisplayName { get; private set; }
        public string AgentId { get; private set; }
        /// <summary>
        /// Recomputed on every read, so it follows the current configuration and settings.
        /// </summary>
        public string AgentVersion { get { return GetUserAgentString(); } }
        public string ConsumerKey { get; private set; }
        public byte[] ConsumerSecret { get; private set; }
        public bool HasSitePassword { get; private set; }
    }
}
