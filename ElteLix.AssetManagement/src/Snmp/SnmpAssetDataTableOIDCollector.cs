/*
 * Table collector that publishes an "SnmpGetStarted" event describing the table and its columns,
 * then runs the normal table collection and publishes the result, but only when no preconfigured
 * asset data is set; otherwise it returns empty data without querying.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using Lextm.SharpSnmpLib;
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetDataTableOIDCollector : SnmpAssetDataTableCollector
    {
        public SnmpAssetDataTableOIDCollector(string key, ObjectIdentifier tableIdentifier, string community)
            : base(key, tableIdentifier, false, community) { }

        public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
        {
            IList<SnmpEventArgs> columns = new List<SnmpEventArgs>();

            foreach (var item in ObjectsToCollect)
            {
                // Column events carry no value yet; the value argument is null and the key is the
                // object's hash code.
                columns.Add(new SnmpEventArgs(item.Value.Name, item.Value.ObjectIdenitfier, null, item.Value.GetHashCode().ToString()));
            }

            SnmpAssetDataOIDSubscriber.PublishEvent("SnmpGetStarted", new AssetSnmpTableEventArgs(TableName, TableIdentifier, columns, XmlDocumentation, GetHashCode().ToString()));

            // With preconfigured data present, table data is never supplied from it; the result is
            // simply empty.
            if (SnmpAssetDataCollectorSettings.IsNullOrEmpty(SnmpAssetDataCollectorSettings.PreConfiguredAssetData))
            {
                var data = base.Collect(asset, assetDataCollectedSoFar, configuration);
                SnmpAssetDataOIDSubscriber.PublishEvent("SnmpTableResponseReceived", new SnmpOnTableResponseEventArgs(data, TableName, TableIdentifier));

                return data;
            }

            return AssetData.Empty;
        }
    }
}
