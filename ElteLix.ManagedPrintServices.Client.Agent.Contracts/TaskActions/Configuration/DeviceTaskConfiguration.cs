using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.TaskFramework;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration
{
    /// <summary>
    /// Gives the result-posting settings of a task action configuration.
    /// </summary>
    public interface IBaseSettingsProvider
    {
        BaseSettings Settings { get; }
    }

    /// <summary>
    /// Configuration of an SNMP device task (discovery or a collection): the address ranges to scan
    /// and how. A task action configuration travels inside a TaskFramework TaskAction as XML, so it
    /// is a <see cref="BaseContract"/>.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public abstract class DeviceTaskConfiguration : BaseContract, IBaseSettingsProvider
    {
        protected DeviceTaskConfiguration()
        {
            this.Settings = new DiscoverySettings();
        }

        /// <summary>
        /// Address ranges, each "a.b.c.d", "a.b.c.d-e.f.g.h" or "a.b.c.d/n".
        /// </summary>
        [DataMember]
        public string[] ScanRanges { get; set; }

        [DataMember]
        public DiscoverySettings Settings { get; set; }

        BaseSettings IBaseSettingsProvider.Settings => this.Settings;

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            this.Settings = new DiscoverySettings();
        }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    [TaskActionConfiguration]
    public class DiscoveryConfiguration : DeviceTaskConfiguration
    {
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    [TaskActionConfiguration]
    public class StatusConfiguration : DeviceTaskConfiguration
    {
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    [TaskActionConfiguration]
    public class SuppliesConfiguration : DeviceTaskConfiguration
    {
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    [TaskActionConfiguration]
    public class UsageConfiguration : DeviceTaskConfiguration
    {
    }
}
