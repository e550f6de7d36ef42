/*
 * Top-level configuration: collection and SNMP settings are read-only, while instrumentation can
 * be replaced.
 */
using ElteLix.AssetManagement.Library.Instrumentation;

namespace ElteLix.AssetManagement.Configuration
{
    public interface IAssetManagementConfiguration
    {
        ICollectionSettings         CollectionSettings { get; }
        ISnmpConfiguration          SnmpConfiguration { get; }
        IInstrumentation            Instrumentation { get; set; }
    }
}
