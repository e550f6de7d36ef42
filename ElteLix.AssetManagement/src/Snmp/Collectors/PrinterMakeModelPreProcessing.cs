/*
 * Applies testing overrides. For each of four Override keys present in the data collected so far,
 * the value is written into this instruction's assetData under the matching key, or that key is
 * removed when the override is an empty string. The changes are made to the caller's data in
 * place, and the method returns AssetData.Empty, adding no data of its own. It publishes a debug
 * event when profile debugging is on.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;

using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    internal sealed class PrinterMakeModelPreProcessing : IAssetDataProcessor, IXmlDocumentation
    {
        #region Public Methods

        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            // The "as" cast yields null when assetData is not mutable, so assetData must be an
            // IMutableAssetData whenever any override key is present, because HandleOverride then
            // dereferences it.
            IMutableAssetData callerData = assetData as IMutableAssetData;
            // Overrides are read from assetDataCollectedSoFar but applied to assetData. The four
            // target keys are all different, so the order of these calls does not affect the
            // result.
            assetDataCollectedSoFar.GetValueOrDefault<string>("OverrideSystemObjectID").IfNotNull(value => HandleOverride(callerData, "SysObjectID", value));
            assetDataCollectedSoFar.GetValueOrDefault<string>("OverrideSystemManufacturer").IfNotNull(
               value => HandleOverride(callerData, "SystemManufacturer", value));
            assetDataCollectedSoFar.GetValueOrDefault<string>("OverrideSystemDescription").IfNotNull(
                value => HandleOverride(callerData, "Asset.SystemDescription", value));
            assetDataCollectedSoFar.GetValueOrDefault<string>("OverrideDeviceDescription").IfNotNull(
                value => HandleOverride(callerData, "Asset.DeviceDescription", value));
            
            if(SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
               SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("PrinterMakeModelPreProcessing", this.GetHashCode().ToString()));
            }
            return AssetData.Empty;
        }

        /// <summary>
        /// An empty override deletes the key: for example, OverrideSystemManufacturer set to ""
        /// removes SystemManufacturer, so later steps see it as absent. Any other value replaces
        /// the key's value.
        /// </summary>
        private static void HandleOverride(IMutableAssetData data, string key, string value)
        {
            if (value.Length == 0)
            {
                data.Remove(key);
            }
            else
            {
                data[key] = value;
            }
        }

        #endregion

        #region XML Documentation

        public XElement XmlDocumentation
        {
            get
            {
                return new XElement("Comment", String.Format("Applies Make/Model testing overrides."));
            }
        }

        #endregion
    }
}
