/*
 * Wraps an SNMP asset pinger as an asset discovery. The constructors fill in defaults and build
 * the pinger, and assigning it through the SnmpAssetPing property attaches handlers that re-raise
 * its progress, response, no-response and completion events with this object as sender. Discover
 * raises OperationStarted, runs the ping over an asset provider, then reports completion,
 * cancellation or error through events instead of throwing. The discovered count, total and
 * cancellation source are all read from or written to the pinger, so it must be set before any of
 * them are used, which every constructor does.
 */
namespace ElteLix.AssetManagement.Snmp
{
	using Asset;
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Library;
	using Library.ExtensionMethods;
	using Library.Snmp;

	/// <summary>
	/// This class defines the SnmpAssetDiscoveryPing.
	/// Creates a SnmpAssetPing object and relays its events. 
	/// </summary>
	public class SnmpAssetDiscoveryPing : IAssetDiscovery
	{
		private ISnmpAssetPing snmpAssetPing;
		private IAssetDataCollectorProfile assetDataCollectorProfile;

		/// <summary>
		/// Uses the factory's profile named Discovery, then every default of the next overload.
		/// </summary>
		public SnmpAssetDiscoveryPing()
			: this(AssetDataCollectorProfileFactory.Factory.Profile("Discovery"))
		{
		}

		/// <summary>
		/// Fills in the default management configuration, the default community configurations and
		/// collection after ping.
		/// </summary>
		public SnmpAssetDiscoveryPing(IAssetDataCollectorProfile assetDataCollectorProfile)
			: this(Configuration.AssetManagementConfiguration.Default, assetDataCollectorProfile, SnmpProtocolConfiguration.DefaultCommunityConfigurations(), SnmpPingControlOption.CollectionAfterPing)
		{
		}

		/// <summary>
		/// Turns the community strings into protocol configurations and the flag into a control
		/// option, then chains to the full constructor.
		/// </summary>
		public SnmpAssetDiscoveryPing(Configuration.IAssetManagementConfiguration assetManagementConfiguration, IAssetDataCollectorProfile assetDataCollectorProfile, IEnumerable<string> communityCollection, bool runCollectionAfterDiscovery)
			: this(assetManagementConfiguration, assetDataCollectorProfile, SnmpProtocolConfiguration.CommunityListToConfigurations(communityCollection), Snmp.SnmpAssetPing.RunCollectionAfterDiscoveryToControlOption(runCollectionAfterDiscovery))
		{
		}

		public SnmpAssetDiscoveryPing(Configuration.IAssetManagementConfiguration assetManagementConfiguration, IAssetDataCollectorProfile assetDataCollectorProfile, ISnmpProtocolConfigurations protocolConfigurations, bool runCollectionAfterDiscovery)
			: this(assetManagementConfiguration, assetDataCollectorProfile, protocolConfigurations, Snmp.SnmpAssetPing.RunCollectionAfterDiscoveryToControlOption(runCollectionAfterDiscovery))
		{
		}

		public SnmpAssetDiscoveryPing(Configuration.IAssetManagementConfiguration assetManagementConfiguration, IAssetDataCollectorProfile assetDataCollectorProfile, IEnumerable<string> communityCollection, SnmpPingControlOption controlOption)
			: this(assetManagementConfiguration, assetDataCollectorProfile, SnmpProtocolConfiguration.CommunityListToConfigurations(communityCollection), controlOption)
		{
		}

		/// <summary>
		/// Only the configuration and profile are checked for null here; every other constructor
		/// ends in this one, so they all share these checks.
		/// </summary>
		public SnmpAssetDiscoveryPing(Configuration.IAssetManagementConfiguration assetManagementConfiguration, IAssetDataCollectorProfile assetDataCollectorProfile, ISnmpProtocolConfigurations protocolConfigurations, SnmpPingControlOption controlOption)
		{
			ArgumentValidator.ValidateArgumentNotNull("assetManagementConfiguration", assetManagementConfiguration);
			ArgumentValidator.ValidateArgumentNotNull("assetDataCollectorProfile", assetDataCollectorProfile);

			this.assetDataCollectorProfile = assetDataCollectorProfile;
			// Goes through the property setter rather than the field so that the pinger's events
			// are wired to this object.
			SnmpAssetPing = new SnmpAssetPing(assetManagementConfiguration, assetDataCollectorProfile, protocolConfigurations, controlOption, new SnmpMessageReceiverFactory());
		}

		private void SetupPingEvents()
		{
			// Progress is wrapped with the discovered count read at the moment the event fires.
			snmpAssetPing.OperationProgress += (sender, e) => { OperationProgress.TryInvoke(this, new AssetDiscoveryOperationProgressEventArgs(e, this.DiscoveredAssets)); };
			// A ping response is surfaced as AssetDataCollected, copying the asset and its data
			// into new event arguments.
			snmpAssetPing.AssetRespondedToPing += (sender, e) => { AssetDataCollected.TryInvoke(this, new AssetDataCollectedEventArgs(e.Asset, e.AssetData)); };
			snmpAssetPing.AssetNotRespondedToPing += (sender, e) => { AssetNotRespondedToPing.TryInvoke(this, e); };
			snmpAssetPing.AssetPingingCompleted += (sender, e) => { AssetPingingCompleted.TryInvoke(this, e); };
		}

		/// <summary>
		/// Gets and sets the snmp asset ping.
		/// </summary>
		public ISnmpAssetPing SnmpAssetPing
		{
			get { return snmpAssetPing; }
			set
			{
				snmpAssetPing = value;
				// Each assignment attaches relays to the newly assigned pinger.
				SetupPingEvents();
			}
		}

		/// <summary>
		/// Gets the number of assets discovered so far.
		/// </summary>
		public int DiscoveredAssets
		{
			get { return snmpAssetPing.DiscoveredAssets; }
		}

		/// <summary>
		/// Discovers the Snmp assets represented by the assetProvider
		/// </summary>
		/// <param name="assetProvider">The provider of assets to discover</param>
		public void Discover(IAssetProvider assetProvider)
		{
			this.OperationStarted.TryInvoke(this, new OperationStartedEventArgs(this, @"SnmpAssetDiscovery"));
			try
			{
				snmpAssetPing.SendPingToAgents(assetProvider);
				// Checked after sending returns, so a cancellation requested during the ping turns
				// into OperationCancelled instead of OperationCompleted.
				CancellationTokenSource.Token.ThrowIfCancellationRequested();
				this.OperationCompleted.TryInvoke(this, new AssetDiscoveryOperationCompletedEventArgs(this, @"SnmpAssetDiscovery") { DiscoveredAssets = this.DiscoveredAssets, Total = this.snmpAssetPing.Total });
			}
			catch (Exception e)
			{
				// Exceptions are not rethrown: callers learn the outcome only through
				// OperationCancelled or OperationError.
				if (e is OperationCanceledException)
				{
					this.OperationCancelled.TryInvoke(this, new OperationCancelledEventArgs(this, @"SnmpAssetDiscovery"));
				}
				else
				{
					this.OperationError.TryInvoke(this, new OperationErrorEventArgs(this, @"SnmpAssetDiscovery", e));
				}
			}
		}

		/// <summary>
		/// This event is triggered when a device appears to be available on the network.
		/// </summary>
		public event EventHandler<AssetDataCollectedEventArgs> AssetDataCollected;

		/// <summary>
		/// This event is triggered when a device has not responded to the ping.
		/// </summary>
		public event EventHandler<AssetDataEventArgs> AssetNotRespondedToPing;

		public event EventHandler<AssetDiscoveryOperationCompletedEventArgs> AssetPingingCompleted;

		public event EventHandler<OperationStartedEventArgs> OperationStarted;

		public event EventHandler<OperationErrorEventArgs> OperationError;

		public event EventHandler<OperationCompletedEventArgs> OperationCompleted;

		public event EventHandler<OperationProgressEventArgs> OperationProgress;

		public event EventHandler<OperationCancelledEventArgs> OperationCancelled;

		public CancellationTokenSource CancellationTokenSource
		{
			// Delegates to the pinger, so the token checked in Discover is the pinger's own
			// source.
			get { return snmpAssetPing.CancellationTokenSource; }
			set { snmpAssetPing.CancellationTokenSource = value; }
		}
	}
}
