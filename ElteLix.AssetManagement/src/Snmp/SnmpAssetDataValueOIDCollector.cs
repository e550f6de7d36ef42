/*
 * Value collector that publishes one "SnmpGetStarted" event per registered object, then either
 * runs the normal SNMP collection and publishes its result, or, when PreConfiguredAssetData is
 * set, answers from that data without querying.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using System.Collections.Generic;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetDataValueOIDCollector : SnmpAssetDataValueCollector
    {
        /// <summary>
        /// Kept so each start event can report the values mode.
        /// </summary>
        SnmpValuesMode getType;
        public SnmpAssetDataValueOIDCollector(SnmpValuesMode collectionType, string community)
            : base(collectionType, community)
        {
            this.getType = collectionType;
        }

        public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
        {
            foreach (KeyValuePair<string, SnmpAgentDataObjectCollector> item in ObjectsToCollect)
            {
                SnmpAssetDataOIDSubscriber.PublishEvent("SnmpGetStarted",
                    new AssetSnmpGetEventArgs(item.Value.Name, item.Value.ObjectIdenitfier, getType, XmlDocumentation, item.Value.GetHashCode().ToString()));
            }

            if (SnmpAssetDataCollectorSettings.IsNullOrEmpty(SnmpAssetDataCollectorSettings.PreConfiguredAssetData))
            {
                var data = base.Collect(asset, assetDataCollectedSoFar, configuration);
                SnmpAssetDataOIDSubscriber.PublishEvent("SnmpValueResponseReceived", new SnmpOnValueResponseEventArgs(data, ObjectsToCollect));

                return data;
            }
            else
            {
                IMutableAssetData assetData = new AssetData();

                // Only keys present in the preconfigured data are copied; objects missing there
                // are left out rather than set to null.
                foreach (KeyValuePair<string, SnmpAgentDataObjectCollector> item in ObjectsToCollect)
                {
                    if (SnmpAssetDataCollectorSettings.PreConfiguredAssetData.HasValueFor(item.Key))
                    {
                        object value;
                        // The return value is not checked because HasValueFor has already
                        // confirmed the key.
                        SnmpAssetDataCollectorSettings.PreConfiguredAssetData.TryGetValue(item.Key, out value);
                        assetData.AddValue(item.Key, value);
                    }
                }

                return assetData;
            }
        }
    }
}
