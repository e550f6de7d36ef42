/*
 * Works out which user fields and the document name should be protected for a given user.
 * ResolveInformationProtection tries several sources in order: the service's per-user settings
 * (skipped on print servers), an optional user registration with one retry after five seconds for
 * ActiveDirectory, the deployment-default region, the region flagged IsDefault, and finally the
 * legacy InformationProtection from SettingsManager. Region data comes from the service through
 * GetRegionsInfo and is kept in this instance's MemCache, so region lookups and the fallback share
 * one fetched response. Every service result becomes an InformationProtection through
 * FromDataProtectionSettings.
 */
using System;
using System.Linq;
using System.Threading;

using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public class InformationProtectionManager
    {
        /// <summary>
        /// Shared process-wide instance; the class has no declared constructor, so other instances
        /// with their own separate caches can still be created.
        /// </summary>
        public static InformationProtectionManager Instance { get; } = new InformationProtectionManager();

        /// <summary>
        /// Per-instance cache holding the data-privacy regions response under a single key.
        /// </summary>
        private readonly MemCache _memCache = new MemCache();

        #region Public methods

        /// <summary>
        /// Returns null for an empty code, when the region list cannot be obtained, when no region
        /// matches, or when the matched region carries no DataProtection.
        /// </summary>
        public InformationProtection GetInformationProtection(string regionCode)
        {
            if (string.IsNullOrEmpty(regionCode))
            {
                return null;
            }

            var regionsInfo = GetRegionsInfo(true);
            var regions = regionsInfo?.Regions;

            if (regions == null)
            {
                return null;
            }

            // Ordinal case-insensitive match, e.g. "eu" finds a region coded "EU"; if codes
            // repeat, the first in the array wins.
            var region = regions.FirstOrDefault(x => string.Equals(x.RegionCode, regionCode, StringComparison.OrdinalIgnoreCase));

            if(region == null)
            {
                Logger.LogWarning(string.Format("[InformationProtectionManager.GetInformationProtection] RegionCode '{0}' has no match in a total of {1} regions", regionCode, regions.Length));
            }

            // An unmatched region leaves region null, which FromDataProtectionSettings turns into
            // a null result after the warning above.
            return FromDataProtectionSettings(region?.DataProtection);
        }

        public InformationProtection ResolveInformationProtection(User user, bool mayTriggerUserLogin)
        {
            Logger.Log("[InformationProtectionManager.ResolveInformationProtection] Getting information protection for '{0}'.", user);

            InformationProtection informationProtection = null;

            // Print servers skip the per-user lookup and registration entirely and go straight to
            // the fallbacks.
            if (!LocalConfig.Current.IsPrintServer)
            {
                informationProtection = GetInformationProtectionForUser(user);

                if (informationProtection == null && mayTriggerUserLogin)
                {
                    Logger.Log("[InformationProtectionManager.ResolveInformationProtection] No information protection returned for user. Trigger user registratoin");
                    
                    // dontThrow is true, so a failed registration yields null and resolution
                    // continues with the fallbacks instead of throwing.
                    var authenticationType = RegisterUser(user, true);
                    // Exact case-sensitive comparison; any other authentication type, or null from
                    // a failed registration, skips the retry. The sleep blocks the calling thread
                    // for the full five seconds.
                    if (authenticationType == "ActiveDirectory")
                    {
                        Logger.Log("[InformationProtectionManager.ResolveInformationProtection] ActiveDirectory AuthenticationType detected. Try GetInformationProtectionForUser again after 5 seconds.");
                        Thread.Sleep(5000);
                        informationProtection = GetInformationProtectionForUser(user);
                    }
                }
            }

            if (informationProtection == null)
            {
                Logger.Log("[InformationProtectionManager.ResolveInformationProtection] No information protection returned for user. Fallback to settings default protection.");
                // Reached both on print servers and when the per-user lookup, with or without
                // registration, produced nothing.
                informationProtection = GetInformationProtectionFallback();
            }

            if (informationProtection == null)
            {
                Logger.Log("[InformationProtectionManager.ResolveInformationProtection] No default protection returned. Fallback legacy protection.");
                // Last resort: the legacy protection from agent settings, returned as is.
                informationProtection = SettingsManager.Instance.Settings.InformationProtection;
            }

            return informationProtection;
        }

        public InformationProtection GetInformationProtectionForUser(User user)
        {
            // A null result from the service is logged with the user's name and domain and
            // reported as null rather than as an empty protection.
            var dataProtectionSettings = SecurePrintServiceClient.Instance.GetUserDataProtectionSettings(user);

            if(dataProtectionSettings == null)
            {
                Logger.Log("[InformationProtectionManager.GetInformationProtectionForUser] No result returned for '" + user.Name + "@" + user.Domain + "'");
                return null;
            }

            return FromDataProtectionSettings(dataProtectionSettings);
        }


        public InformationProtection GetInformationProtectionFallback()
        {
            // The first regions read here fills the cache if it succeeds, so the
            // GetInformationProtection call below reads the same cached response.
            var regions = GetRegionsInfo(true);
            if (regions == null)
            {
                return null;
            }

            // Null when the deployment default region code is empty, unmatched or has no
            // DataProtection, which sends control to the IsDefault fallback.
            var defaultProtection = GetInformationProtection(regions.DeploymentDefaultRegion);

            // fall back on ui/web/db: 'Default' option
            if (defaultProtection == null)
            {
                Logger.LogVerbose("[InformationProtectionManager.GetInformationProtectionFallback] Deployment Region not set. Fallback to customer default.");
                // The null-conditionals make a missing region array, no region flagged IsDefault,
                // or a default without DataProtection all yield null.
                defaultProtection = FromDataProtectionSettings(regions.Regions?.FirstOrDefault(x => x.IsDefault)?.DataProtection);
            }
            return defaultProtection;
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Returns the authentication type string reported by the service; with dontThrow false the
        /// bare throw rethrows the original exception with its stack trace.
        /// </summary>
        private string RegisterUser(User user, bool dontThrow)
        {
            try
            {
                return SecurePrintServiceClient.Instance.RegisterUser(user);
            }
            catch (Exception ex)
            {
                if (!dontThrow)
                {
                    throw;
                }

                Logger.LogWarning("[InformationProtectionManager.RegisterUser] Exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// allowCachedResult false skips the cache read but still stores a fresh response. Service
        /// exceptions are logged and swallowed, giving null, and the cache is written only after
        /// the service call returns.
        /// </summary>
        private GetDataPrivacyRegionsResponse GetRegionsInfo(bool allowCachedResult)
        {
            const string key = "data-privacy-regions-response";

            var response = allowCachedResult ? _memCache.Get<GetDataPrivacyRegionsResponse>(key) : null;
            if (response == null)
            {
                try
                {
                    response = SecurePrintServiceClient.Instance.GetDataPrivacyRegions(false);
                    // Stored under the PolicyOneHour policy, so later calls within that window
                    // reuse this response instead of asking the service again.
                    _memCache.Add(key, response, MemCache.PolicyOneHour);
                }
                catch (Exception e)
                {
                    Logger.LogError("[InformationProtectionManager.GetAllRegions] Exception: " + e.Message);
                }
            }

            return response;
        }

        /// <summary>
        /// Maps each setting onto a named field, giving fourteen entries in a fixed order; all five
        /// location fields share the single ProtectLocation setting.
        /// </summary>
        private static InformationProtection FromDataProtectionSettings(DataProtectionSettings dataProtectionSettings)
        {
            if (dataProtectionSettings == null)
            {
                return null;
            }

            var informationProtection = new InformationProtection();
            informationProtection.Fields = new[]
            {
                new ProtectionField() {Field = "User.Name", Type = dataProtectionSettings.ProtectUserName},
                new ProtectionField() {Field = "User.Domain", Type = dataProtectionSettings.ProtectDomain},
                new ProtectionField() {Field = "User.Department", Type = dataProtectionSettings.ProtectDepartment},
                new ProtectionField() {Field = "User.FullName", Type = dataProtectionSettings.ProtectFullName},
                new ProtectionField() {Field = "User.Manager", Type = dataProtectionSettings.ProtectManager},
                new ProtectionField() {Field = "User.Position", Type = dataProtectionSettings.ProtectPosition},
                new ProtectionField() {Field = "User.Email", Type = dataProtectionSettings.ProtectEmail},
                new ProtectionField() {Field = "User.PhoneNumber", Type = dataProtectionSettings.ProtectPhoneNumber},
                new ProtectionField() {Field = "User.Location.Region", Type = dataProtectionSettings.ProtectLocation},
                new ProtectionField() {Field = "User.Location.Site", Type = dataProtectionSettings.ProtectLocation},
                new ProtectionField() {Field = "User.Location.Building", Type = dataProtectionSettings.ProtectLocation},
                new ProtectionField() {Field = "User.Location.Floor", Type = dataProtectionSettings.ProtectLocation},
                new ProtectionField() {Field = "User.Location.Area", Type = dataProtectionSettings.ProtectLocation},
                new ProtectionField() {Field = "DocumentName", Type = dataProtectionSettings.ProtectDocumentName}
            };

            return informationProtection;
        }

        #endregion Private methods

    }
}
