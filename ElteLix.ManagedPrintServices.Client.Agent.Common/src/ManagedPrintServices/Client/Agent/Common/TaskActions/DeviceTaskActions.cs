using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Eventing;
using ElteLix.AssetManagement.Library.IPAddressEnumeration;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.AssetManagement.Snmp;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.TaskActions
{
    /// <summary>
    /// A task action that scans devices and publishes what happens (started, progress, each
    /// device's collected data, completed/cancelled/error) as events under
    /// <c>AssetManagement/&lt;name&gt;</c>: to the process event bus (<see cref="EventManager"/>),
    /// where an <c>AssetCollectedEventSubscriber</c> of that name receives them, and to
    /// <see cref="IPublishEvent.PublishEvent"/>.
    /// </summary>
    public interface IDeviceTaskAction : ITaskActionExecutionHandler, IPublishEvent
    {
    }

    /// <summary>
    /// SNMP scan of the configuration's address ranges, collecting each answering device with the
    /// configured collector profile.
    /// </summary>
    public class DeviceCollectionTaskAction<TConfiguration> : IDeviceTaskAction
        where TConfiguration : DeviceTaskConfiguration
    {
        public DeviceCollectionTaskAction(string name)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public event EventHandler<PublishEventArgs> PublishEvent;

        /// <summary>
        /// The task action name; events go under <c>AssetManagement/&lt;Name&gt;</c>.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The collector profile used when the configuration names none (or one that is not loaded).
        /// </summary>
        protected virtual string DefaultProfileName => "Discovery";

        public void Execute(object configuration, CancellationTokenSource cancellationTokenSource)
        {
            var taskConfiguration = configuration as TConfiguration
                ?? throw new ArgumentException($"A {typeof(TConfiguration).Name} is required.", nameof(configuration));
            var settings = taskConfiguration.Settings ?? new DiscoverySettings();
            var snmp = settings.Snmp ?? new DiscoverySnmpSettings();
            string correlation = Guid.NewGuid().ToString("N");

            var profiles = AssetDataCollectorProfileFactory.Factory.Profiles;
            var profile = profiles.FirstOrDefault(candidate => candidate.Name == settings.ProfileName)
                ?? AssetDataCollectorProfileFactory.Factory.Profile(this.DefaultProfileName);

            var assetManagementConfiguration = new MutableAssetManagementConfiguration(
                new MutableCollectionSettings(
                    settings.Collection?.ConcurrencyLimit ?? AssetManagement.Configuration.CollectionSettings.DefaultConcurrencyLimit,
                    settings.Collection?.DisableHostnameLookup ?? AssetManagement.Configuration.CollectionSettings.DefaultDisableHostnameLookup),
                new MutableSnmpConfiguration
                {
                    DefaultPort = snmp.DefaultPort,
                    DefaultCommunity = snmp.DefaultCommunity,
                    RequestTimeout = snmp.RequestTimeout,
                    RequestRetries = snmp.RequestRetries,
                    PingRequestDelay = snmp.PingRequestDelay,
                });
            var protocolConfigurations = GetProtocolConfigurations(snmp);
            assetManagementConfiguration.SnmpConfiguration.ProtocolConfigurations = protocolConfigurations;

            var discovery = new SnmpAssetDiscoveryPing(assetManagementConfiguration, profile, protocolConfigurations, settings.RunCollectionAfterDiscovery)
            {
                CancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource(),
            };
            discovery.OperationStarted += (sender, e) => this.Publish("OperationStarted", e, correlation);
            discovery.OperationProgress += (sender, e) => this.Publish("OperationProgress", e, correlation);
            discovery.AssetDataCollected += (sender, e) => this.Publish("AssetDataCollected", e, correlation);
            discovery.OperationCompleted += (sender, e) => this.Publish("OperationCompleted", e, correlation);
            discovery.OperationCancelled += (sender, e) => this.Publish("OperationCancelled", e, correlation);
            discovery.OperationError += (sender, e) => this.Publish("OperationError", e, correlation);

            List<IAsset> assets;
            try
            {
                assets = GetAssets(taskConfiguration.ScanRanges, snmp);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[{0}] (Execute) Cannot read the scan ranges.", this.Name);
                this.Publish("OperationError", new OperationErrorEventArgs(discovery, @"SnmpAssetDiscovery", e), correlation);
                return;
            }

            Logger.Log("[{0}] (Execute) Scanning {1} with profile '{2}'.", this.Name, string.Join(", ", taskConfiguration.ScanRanges ?? new string[0]), profile.Name);
            discovery.Discover(new AssetProvider(assets));
        }

        private void Publish(string eventName, EventArgs eventArgs, string correlation)
        {
            var eventUri = EventSubscriber.CreateEventUri("AssetManagement/" + this.Name, eventName, correlation);
            this.PublishEvent.Publish(this, eventUri, eventArgs);
            EventManager.Publish(new Event { EventUri = eventUri, EventArgs = eventArgs });
        }

        /// <summary>
        /// The SNMP credentials to try: each community (v1/v2c), then each SNMPv3 configuration.
        /// </summary>
        private static ISnmpProtocolConfigurations GetProtocolConfigurations(DiscoverySnmpSettings snmp)
        {
            var communities = (snmp.Communities ?? Enumerable.Empty<string>()).Where(community => !string.IsNullOrEmpty(community)).ToList();
            if (communities.Count == 0)
            {
                communities.Add(snmp.DefaultCommunity ?? "public");
            }

            var configurations = communities.Select(community => (ISnmpProtocolConfiguration)new SnmpProtocolConfiguration(community)).ToList();
            configurations.AddRange((snmp.SnmpV3ConfigurationList ?? new List<SnmpV3Configuration>()).Select(v3 =>
                (ISnmpProtocolConfiguration)new SnmpProtocolConfiguration(new V3SnmpProtocolConfiguration(
                    v3.ConfigurationName ?? v3.ConfigurationGuid,
                    v3.ContextName,
                    v3.Username,
                    v3.AuthenticationProtocol,
                    v3.AuthenticationPassword,
                    v3.PrivacyProtocol,
                    v3.PrivacyPassword))));
            return new SnmpProtocolConfigurations(configurations);
        }

        /// <summary>
        /// One asset a address of the included ranges ("a", "a-b" or "a/n") less the excluded
        /// ones ("(a-b)"), without repeats.
        /// </summary>
        private static List<IAsset> GetAssets(IEnumerable<string> scanRanges, DiscoverySnmpSettings snmp)
        {
            var ranges = (scanRanges ?? Enumerable.Empty<string>())
                .Where(range => !string.IsNullOrWhiteSpace(range))
                .Select(range => range.Trim())
                .ToList();
            var excluded = ranges.Where(IsExcluded).Select(range => ToAddressRange(range.Substring(1, range.Length - 2)));
            return IPv4AddressRange.Consolidate(ranges.Where(range => !IsExcluded(range)).Select(ToAddressRange), excluded)
                .SelectMany(range => range)
                .Select(address => (IAsset)new Asset(new SnmpAssetAddress(address, snmp.DefaultPort, snmp.DefaultCommunity)))
                .ToList();
        }

        private static bool IsExcluded(string range) => range.StartsWith("(") && range.EndsWith(")");

        private static IPv4AddressRange ToAddressRange(string range) => range.Contains("/") ? new IPv4CidrCollection(range).ToIPv4AddressRange() : new IPv4AddressRange(range);
    }

    /// <summary>
    /// The discovery task action ("Discovery" unless named otherwise).
    /// </summary>
    public class DeviceDiscoveryTaskAction : DeviceCollectionTaskAction<DiscoveryConfiguration>
    {
        public DeviceDiscoveryTaskAction()
            : this("Discovery")
        {
        }

        public DeviceDiscoveryTaskAction(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// Runs a device task action for a caller that listens through its own subscriber: the
    /// subscriber (<c>new TSubscriber(name)</c>) is on the event bus while this lives.
    /// </summary>
    public sealed class TaskActionExecution<TSubscriber, TAction> : IDisposable
        where TSubscriber : EventSubscriber
        where TAction : IDeviceTaskAction
    {
        private readonly TAction action;

        public TaskActionExecution(string name)
        {
            this.Subscriber = (TSubscriber)Activator.CreateInstance(typeof(TSubscriber), name);
            this.action = (TAction)Activator.CreateInstance(typeof(TAction), name);
            EventManager.Instance.Add(this.Subscriber);
        }

        public TSubscriber Subscriber { get; }

        public void Execute(DiscoveryConfiguration configuration, CancellationTokenSource cancellationTokenSource)
        {
            this.action.Execute(configuration, cancellationTokenSource);
        }

        public void Dispose()
        {
            EventManager.Instance.Remove(this.Subscriber);
            this.Subscriber.Dispose();
        }
    }
}
