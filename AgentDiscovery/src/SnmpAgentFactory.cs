/*
 * Runs SNMP device discovery behind the ISnmpAgent interface. The factory returns an SnmpAgent,
 * which builds a DiscoveryConfiguration from DiscoverySettings, starts a DiscoveryExecution and
 * re-raises its progress, state and error events with itself as sender. Each collected asset is
 * mapped to a Device, checked by an acceptance filter and raised as SnmpDeviceDiscovered.
 * StartSnmpScan does nothing unless the execution is Ready, and FinishSnmpScan is the call here
 * that sets it back to Ready.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using AssetManagement.Asset;
	using AssetManagement.Library;
	using AssetManagement.Library.ExtensionMethods;
	using Common.DeviceProcessing;
	using Common.Logging;
	using Contracts.DeviceInformation;
	using Contracts.TaskActions.Configuration;
	using Extensions;
	using OperationErrorEventArgs = AssetManagement.Library.OperationErrorEventArgs;
	using OperationProgressEventArgs = AssetManagement.Library.OperationProgressEventArgs;
	using OperationStateChangeEventArgs = AssetManagement.Library.OperationStateChangeEventArgs;

	#region SnmpDeviceDiscoveredEventArgs

	public class SnmpDeviceDiscoveredEventArgs : EventArgs {
		public Device Device { get; set; }
	}

	#endregion

	#region SnmpAgentFactory

	/// <summary>
	/// Callers get the internal SnmpAgent through this method, typed as ISnmpAgent.
	/// </summary>
	public class SnmpAgentFactory {
		public static ISnmpAgent CreateSnmpAgent() {
			return new SnmpAgent();
		}
	}

	#endregion

	#region SnmpAgent

	internal sealed class SnmpAgent : ISnmpAgent {
		private readonly DiscoveryExecution discoveryExecution = new DiscoveryExecution();

		/// <summary>
		/// CollectionStarted in StartSnmpScan and CollectionCompleted in FinishSnmpScan bracket
		/// each scan, and the filter is consulted for every discovered device in between.
		/// </summary>
		private readonly DeviceAcceptanceFilter deviceAcceptanceFilter = new DeviceAcceptanceFilter();

		public SnmpAgent() {
			// These subscriptions are made once, for the agent's lifetime, and are never removed.
			this.discoveryExecution.OperationProgress += (_, e) => OperationProgress.TryInvoke(this, e);
			this.discoveryExecution.AssetDataCollected += this.OnDeviceDiscovered;
			this.discoveryExecution.OperationStateChanged += (_, e) => this.OperationStateChanged.TryInvoke(this, e);
			this.discoveryExecution.OperationError += (_, e) => this.OperationError.TryInvoke(this, e);
		}

		public void StartSnmpScan(Models.DiscoverySettings settings) {
			// A call made while a scan is running, or before the last one was finished, is
			// silently ignored.
			if(this.discoveryExecution.State != OperationState.Ready) {
				return;
			}

			this.deviceAcceptanceFilter.CollectionStarted();

			DiscoveryConfiguration configuration = new DiscoveryConfiguration();
			// The profile name chooses whether status data is gathered along with discovery.
			configuration.Settings.ProfileName = settings.IncludeStatus ? "MPSAgent Discovery+Status" : "MPSAgent Discovery";

			configuration.Settings.Snmp.Communities = settings.SnmpCommunities.ToArray().Copy();
			configuration.Settings.Snmp.SnmpV3ConfigurationList =
				settings.SnmpV3Configurations.Select(x => x.Copy()).ToList();

			configuration.Settings.Snmp.DefaultPort = settings.SnmpPort;
			configuration.Settings.Snmp.RequestTimeout = settings.TimeoutInMilliseconds;
			configuration.Settings.Snmp.RequestRetries = settings.Retries;
			configuration.Settings.Snmp.PingRequestDelay = settings.PingDelay;

			configuration.Settings.Collection = new CollectionSettings {
				DisableHostnameLookup = !settings.PerformHostnameLookup,
				ConcurrencyLimit = settings.ConcurrencyLimit,
			};
			configuration.Settings.RunCollectionAfterDiscovery = settings.RunCollectionAfterDiscovery;

			// Each range is passed as its ToString text.
			configuration.ScanRanges = settings.DiscoveryRanges.Select(r => r.ToString()).ToArray();

			this.discoveryExecution.Start(configuration);
		}

		public void CancelSnmpScan() {
			// Cancelling only has an effect while the execution is Running.
			if(this.discoveryExecution.State != OperationState.Running) {
				return;
			}

			this.discoveryExecution.Stop();
		}

		public void FinishSnmpScan() {
			// Resets the state to Ready so StartSnmpScan accepts the next scan, then tells the
			// filter that collection is over.
			this.discoveryExecution.State = OperationState.Ready;
			this.deviceAcceptanceFilter.CollectionCompleted();
		}

		public event EventHandler<OperationProgressEventArgs> OperationProgress;
		public event EventHandler<OperationStateChangeEventArgs> OperationStateChanged;

		public event EventHandler<SnmpDeviceDiscoveredEventArgs> SnmpDeviceDiscovered;
		public event EventHandler<OperationErrorEventArgs> OperationError;

		private void OnDeviceDiscovered(object sender, AssetDataCollectedEventArgs e) {
			Device device = AssetDeviceMapper.ToDevice(e.AssetData, true);

			Logger.Log("[SnmpAgent] (OnDeviceDiscovered) Device: {0}", device.ToJson());

			// A rejected device is still raised to subscribers. The rejection is only logged, with
			// the reason read from the device's FilteredReason.
			if(!this.deviceAcceptanceFilter.AcceptDevice(device)) {
				Logger.Log("[SnmpAgent] (OnDeviceDiscovered) Device marked as filtered @ {0} with reasons '{1}'.",
					device.IPAddress, device.FilteredReason);
			}

			this.SnmpDeviceDiscovered.TryInvoke(this, new SnmpDeviceDiscoveredEventArgs {Device = device});

			Logger.Log("[SnmpAgent] (OnDeviceDiscovered) Device collected @ {0}", device.IPAddress);
		}

		/// <summary>
		/// Looks up a collector profile by exact, case-sensitive name.
		/// </summary>
		private bool HasProfile(string profileName) {
			IAssetDataCollectorProfile matchingProfile =
				AssetDataCollectorProfileFactory.Factory.Profiles.FirstOrDefault(profile =>
					profile.Name.Equals(profileName));
			return matchingProfile != null;
		}

		/// <summary>
		/// Disposes the execution, but the handlers attached in the constructor are not detached.
		/// </summary>
		public void Dispose() {
			this.discoveryExecution.Dispose();
		}
	}

	#endregion

	#region Configuration

	internal class Configuration {
	}

	#endregion

	#region StorageToken

	internal class StorageToken {
	}

	#endregion

	#region ScanResults

	/// <summary>
	/// Pairs a collection timestamp with the devices found.
	/// </summary>
	internal class ScanResults {
		public DateTime CollectionTime { get; set; }
		public IEnumerable<Device> Devices { get; set; }
	}

	#endregion

	#region StorageProviderFactory

	internal class StorageProviderFactory {
	}

	#endregion
}
