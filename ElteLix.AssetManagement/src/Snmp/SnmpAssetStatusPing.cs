/*
 * Runs a status check over SNMP by delegating to an inner SnmpAssetPing and re-raising its events
 * from this object. The constructors end in one that builds the inner ping from the given
 * configuration, profile and protocol settings, and wires its events once. Status raises
 * OperationStarted, runs the ping synchronously, and then raises OperationCompleted,
 * OperationCancelled or OperationError depending on the outcome. The cancellation token source is
 * the inner ping's own, so both use the same token.
 */
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Snmp;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ElteLix.AssetManagement.Snmp
{
	/// <summary>
	/// Checks the status of SNMP enabled printers. Wraps SnmpAssetPing and re-raises
	/// its events as status outcomes.
	/// </summary>
	public class SnmpAssetStatusPing :
		IAssetDataCollectedEvent, // re-raised from SnmpAssetPing: 1 of 3 status outcomes
		IOperationCancelable,
		IOperationEvents,
		IOperationStartedEvent, // start
		IOperationErrorEvent, // error
		IOperationCompletedEvent, // completed
		IOperationProgressEvent, // progress
		IOperationCancelledEvent, // cancel
		IAssetPingEvents, // IAssetDiscoveryCompletedEvent
		IAssetNotRespondedToPing // IAssetDataEvent: 1 of 3 status outcomes
	{
		/// <summary>
		/// For now we just wrap SnmpAssetPing to perform status duties.
		/// </summary>
		SnmpAssetPing snmpAssetPing;
		/// <summary>
		/// Held for the instance's lifetime; the inner ping is built from the same profile.
		/// </summary>
		IAssetDataCollectorProfile assetDataCollectorProfile;

		/// <summary>
		/// Uses the default configuration and the default community settings.
		/// </summary>
		public SnmpAssetStatusPing(IAssetDataCollectorProfile assetDataCollectorProfile)
			: this(AssetManagementConfiguration.Default, assetDataCollectorProfile, SnmpProtocolConfiguration.DefaultCommunityConfigurations()) {}

		/// <summary>
		/// Converts plain community strings into protocol configurations before delegating.
		/// </summary>
		public SnmpAssetStatusPing(IAssetManagementConfiguration assetManagementConfiguration, IAssetDataCollectorProfile assetDataCollectorProfile, IEnumerable<string> communityCollection)
			: this(assetManagementConfiguration, assetDataCollectorProfile, SnmpProtocolConfiguration.CommunityListToConfigurations(communityCollection)) { }

		public SnmpAssetStatusPing(IAssetManagementConfiguration assetManagementConfiguration, IAssetDataCollectorProfile assetDataCollectorProfile, ISnmpProtocolConfigurations protocolConfigurations)
		{
			// Only the profile is checked here; the configuration and protocol settings are passed
			// on as given.
			ArgumentValidator.ValidateArgumentNotNull(nameof(assetDataCollectorProfile), assetDataCollectorProfile);

			this.assetDataCollectorProfile = assetDataCollectorProfile;

			snmpAssetPing = new SnmpAssetPing(assetManagementConfiguration, assetDataCollectorProfile, protocolConfigurations,
				AssetManagementConfiguration.DefaultRunCollectionAfterDiscovery);

			//////////////////////////////////////////////////////////////////////////
			// Proxy events from SnmpAssetPing

			snmpAssetPing.OperationProgress += (sender, e) => OperationProgress.TryInvoke(this, new AssetDiscoveryOperationProgressEventArgs(e, snmpAssetPing.DiscoveredAssets));
			// A reply to the ping is reported as collected data; the other outcome, no reply, goes
			// out as AssetNotRespondedToPing.
			snmpAssetPing.AssetRespondedToPing += (sender, e) => AssetDataCollected.TryInvoke(this, e);
			snmpAssetPing.AssetNotRespondedToPing += (sender, e) => AssetNotRespondedToPing.TryInvoke(this, e);
			snmpAssetPing.AssetPingingCompleted += (sender, e) => AssetPingingCompleted.TryInvoke(this, e);

			//////////////////////////////////////////////////////////////////////////
		}

		/// <summary>
		/// Pings the assets of the provider and reports the outcome through the operation events.
		/// </summary>
		public void Status(IAssetProvider assetProvider)
		{
			OperationStarted.TryInvoke(this, new OperationStartedEventArgs(this, $"SnmpAssetStatus"));

			try
			{
				snmpAssetPing.SendPingToAgents(assetProvider);

				// A cancellation that SendPingToAgents does not throw itself is surfaced here,
				// after it returns, so OperationCompleted is not raised for a cancelled run.
				CancellationTokenSource.Token.ThrowIfCancellationRequested();

				OperationCompleted.TryInvoke(this,
					new AssetDiscoveryOperationCompletedEventArgs(this, $"SnmpAssetStatus")
					{
						DiscoveredAssets = snmpAssetPing.DiscoveredAssets,
						Total = snmpAssetPing.Total
					});
			}
			catch (Exception ex)
			{
				// ThrowIfCancellationRequested throws OperationCanceledException, which lands in
				// this branch. Any other failure goes to OperationError with the exception
				// attached.
				if (ex is OperationCanceledException)
				{
					OperationCancelled.TryInvoke(this,
						new OperationCancelledEventArgs(this, $"SnmpAssetStatus"));
				}
				else
				{
					OperationError.TryInvoke(this,
						new OperationErrorEventArgs(this,
							"SnmpAssetStatus",
							ex));
				}
			}
		}

		public event EventHandler<AssetDiscoveryOperationCompletedEventArgs> AssetPingingCompleted;
		public event EventHandler<AssetDataEventArgs> AssetNotRespondedToPing;
		public event EventHandler<OperationStartedEventArgs> OperationStarted;
		public event EventHandler<OperationErrorEventArgs> OperationError;
		public event EventHandler<OperationCompletedEventArgs> OperationCompleted;
		public event EventHandler<OperationProgressEventArgs> OperationProgress;
		public event EventHandler<OperationCancelledEventArgs> OperationCancelled;

		/// <summary>
		/// Reads and writes go straight to the inner ping, so a source set before Status is the one
		/// checked after the ping.
		/// </summary>
		public CancellationTokenSource CancellationTokenSource
		{
			get { return snmpAssetPing.CancellationTokenSource; }
			set { snmpAssetPing.CancellationTokenSource = value; }
		}

		public event EventHandler<AssetDataCollectedEventArgs> AssetDataCollected;
	}
}
