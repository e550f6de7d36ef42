/*
 * Contract for pinging the SNMP agents of assets taken from an asset provider; it combines ping,
 * no-response, cancellation and progress events with a responded-to-ping event and settable
 * discovered, total and current counters.
 */
using System;
using Lextm.SharpSnmpLib.Messaging;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Snmp
{
    /// <summary>
    /// The values are numbered explicitly, so each option keeps its integer value if the members
    /// are reordered.
    /// </summary>
    public enum SnmpPingControlOption { ConcurrentCollection = 0, CollectionAfterPing = 1, PingOnly = 2 }

    public interface ISnmpAssetPing : IAssetPingEvents, IAssetNotRespondedToPing, IOperationCancelable, IOperationProgressEvent
    {
        event EventHandler<AssetDataCollectedEventArgs> AssetRespondedToPing;

        void SendPingToAgents(IAssetProvider assetProvider);

        int DiscoveredAssets { get; set; }
        int Total { get; set; }
        int Current { get; set; }

        ISnmpMessageReceiverFactory SnmpMessageReceiverFactory { get; }
    }
}
