/*
 * Collection contract for SNMP protocol configurations: the full list, a V1 subset, a flag for any
 * V3 entries, lookup by name that reports success as a bool, and an ordering built from a supplied
 * default and a successful configuration.
 */
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface ISnmpProtocolConfigurations
    {
        IEnumerable<ISnmpProtocolConfiguration> OrderedConfigurations(ISnmpProtocolConfiguration SuppliedDefault, ISnmpProtocolConfiguration SuccessfulConfiguration);
        IList<ISnmpProtocolConfiguration> Configurations { get; }
        bool HasV3Configs { get; }
        IEnumerable<ISnmpProtocolConfiguration> V1Configurations { get; }
        bool TryGet(string configurationName, out ISnmpProtocolConfiguration result);
    }
}
