/*
 * Holds the list of SNMP credential sets to try against a device and substitutes the default
 * community when the list is empty. OrderedConfigurations sets the order of attempts from an
 * optional supplied default and an optional previously successful configuration. TryGet finds
 * entries by name, and the version properties filter the list.
 */
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public class SnmpProtocolConfigurations : ISnmpProtocolConfigurations
    {
        /// <summary>
        /// OptionsSnmp Protocol configurations.
        /// </summary>
        public SnmpProtocolConfigurations(IList<ISnmpProtocolConfiguration> configurations)
        {
            // An empty list is replaced by the one-entry default list, while a non-empty list is
            // kept as the same instance rather than copied.
            Configurations = 0 == configurations.Count ? SnmpProtocolConfiguration.DefaultCommunityConfigurations().Configurations : configurations;
        }

        public IList<ISnmpProtocolConfiguration> Configurations { get; }

        public bool HasV3Configs { get { return Configurations.Any(c => c.VersionCode == SnmpVersion.V3); } }

        public IEnumerable<ISnmpProtocolConfiguration> V1Configurations
        {
            get
            {
                // Built with ToList, so callers get a snapshot instead of a live filter over
                // Configurations.
                return Configurations.Where(c => c.VersionCode == SnmpVersion.V1).ToList();
            }
        }

        private ISnmpProtocolConfiguration CurrentConfiguration(ISnmpProtocolConfiguration SuppliedDefault, ISnmpProtocolConfiguration SuccessfulConfiguration)
        {
            if (SuccessfulConfiguration == null)
                return SuppliedDefault;
            else
                return SuccessfulConfiguration;
        }

        /// <summary>
        /// Creates a basic Configurations block.
        /// </summary>
        public static ISnmpProtocolConfigurations GetConfigurationsFromCommunity(string community)
        {
            return SnmpProtocolConfiguration.GetConfigurationsFromCommunity(community);
        }

        public IEnumerable<ISnmpProtocolConfiguration> OrderedConfigurations(ISnmpProtocolConfiguration suppliedDefault = null, ISnmpProtocolConfiguration successfulConfiguration = null)
        {
            var currentConfiguration = CurrentConfiguration(suppliedDefault, successfulConfiguration);
            
            // Example: when a successful entry S is given, only S is yielded, even if the list
            // does not contain S. With only a default D and the list [A, D, B], the order is D, A,
            // B, because D is skipped by reference during the walk.
            if(successfulConfiguration != null)
                // lets just go with the one we have succeeded with.
                yield return successfulConfiguration;
            else
                if (currentConfiguration == null)
                {
                    foreach (var c in Configurations)
                    {
                        yield return c;
                    }
                }
                else
                {
                    yield return currentConfiguration;
                    foreach (var c in Configurations)
                    {
                        if (c != currentConfiguration)
                            yield return c;
                    }
                }
        }

        public bool TryGet(string configurationName, out ISnmpProtocolConfiguration result)
        {
            // Takes the first entry whose Name matches, ignoring case; when nothing matches,
            // result is null and the method returns false.
            result = Configurations.FirstOrDefault(c => string.Compare(c.Name, configurationName, true) == 0);
            return result != null;
        }
    }
}
