using System.Collections.Generic;
using ElteLix.SecurePullPrint.Core;

namespace Evritro.Mps.SecurePullPrint
{
    /// <summary>
    /// The secure pull print settings the cloud serves for this customer; cached by the service in
    /// &lt;SpoolerService&gt;\Settings.json.
    /// </summary>
    public class SppSettings
    {
        public string CustomerId { get; set; }

        public SecureReleaseSettings SecureReleaseSettings { get; set; } = new SecureReleaseSettings();

        public DataPrivacyRegion[] DataPrivacyRegions { get; set; }

        public string DeploymentDefaultRegion { get; set; }

        /// <summary>
        /// "domain\user" to the code of the user's data privacy region.
        /// </summary>
        public Dictionary<string, string> UserRegions { get; set; } = new Dictionary<string, string>();
    }

    public class SecureReleaseSettings
    {
        public bool CloudIppQueueCreationEnabled { get; set; }

        public AuthenticationProvider AuthenticationProvider { get; set; }

        public bool EmailAuthenticationEnabled { get; set; }
    }

    public class DataPrivacyRegion
    {
        public string RegionCode { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool OnPremiseOnly { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// Protection per item (ProtectUserName, ProtectDomain, ...), as the Print Agent's
        /// ProtectionType numbers.
        /// </summary>
        public Dictionary<string, int> DataProtection { get; set; }
    }
}
