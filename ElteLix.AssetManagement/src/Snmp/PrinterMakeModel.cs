/*
 * Looks up a printer's make and model by running a named asset data collector profile against one
 * asset, or against every asset from a provider. The public overloads all lead to the private
 * MakeModel, after GetConfiguration turns an optional SNMP configuration into a full
 * configuration. MakeModel merges the collected data into a new data set built from the asset's
 * data and reads the "Asset.Make" and "Asset.Model" keys. It then writes the merged data back onto
 * the asset and wraps the values in a result.
 */
namespace ElteLix.AssetManagement.Snmp {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using Configuration;
    using Ionic.Zip;
    using Library;
    using Asset;

    /// <summary>
    /// The constructor is private, so instances come only from the static GetMakeModel methods.
    /// Make or Model is null when its key is absent or collection failed before it was read.
    /// </summary>
    public class PrinterMakeModel {

        // ====================================================================
        // Constructors
        // ====================================================================

        private PrinterMakeModel(IAsset asset, String make, String model) {
            Asset = asset;
            Make  = make;
            Model = model;
        }

        // ====================================================================
        // Properties
        // ====================================================================

        public IAsset Asset {
            get;
            private set;
        }

        public String Make {
            get;
            private set;
        }

        public String Model {
            get;
            private set;
        }

        // ====================================================================
        // Methods
        // ====================================================================

        public static PrinterMakeModel GetMakeModel(String networkAddress) {
            return GetMakeModel(networkAddress, null);
        }

        public static PrinterMakeModel GetMakeModel(String networkAddress, ISnmpConfiguration snmpConfiguration) {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("networkAddress", networkAddress);
            // A bare address is wrapped in a new Asset so that it takes the same asset-based path.
            // A null or empty address is rejected first.
            return GetMakeModel((IAsset)new AssetManagement.Asset.Asset(networkAddress), snmpConfiguration);
        }

        public static PrinterMakeModel GetMakeModel(IAsset asset) {
            return GetMakeModel(asset, null);
        }

        public static PrinterMakeModel GetMakeModel(IAsset asset, ISnmpConfiguration snmpConfiguration) {
            ArgumentValidator.ValidateArgumentNotNull("asset", asset);
            return MakeModel(AssetDataCollectorProfileFactory.Factory.Profile("Printer Make and Model"), asset, GetConfiguration(snmpConfiguration));
        }

        public static IEnumerable<PrinterMakeModel> GetMakeModel(IAssetProvider assetProvider) {
            return GetMakeModel(assetProvider, null);
        }

        public static IEnumerable<PrinterMakeModel> GetMakeModel(IAssetProvider assetProvider, ISnmpConfiguration snmpConfiguration) {
            ArgumentValidator.ValidateArgumentNotNull("assetProvider", assetProvider);
            // The configuration and the profile are resolved once and shared by every parallel
            // collection.
            var configuration = GetConfiguration(snmpConfiguration);
            var assetDataCollectorProfile = AssetDataCollectorProfileFactory.Factory.Profile("Printer Make and Model");
            // The default configuration's ConcurrencyLimit caps the parallelism, even when a
            // custom SNMP configuration is passed. ToList runs every collection before returning.
            // The query is unordered, so results need not follow the provider's order.
            return
                assetProvider.AsParallel().WithDegreeOfParallelism(AssetManagement.Configuration.AssetManagementConfiguration.Default.CollectionSettings.ConcurrencyLimit).Select(
                asset => MakeModel(assetDataCollectorProfile, asset, configuration)).ToList();
        }

        // --------------------------------------------------------------------

        private static IAssetManagementConfiguration GetConfiguration(ISnmpConfiguration snmpConfiguration) {
            // Without an SNMP configuration this stays null, and the collector receives null.
            // Otherwise the defaults are cloned, so the override applies only to this call.
            MutableAssetManagementConfiguration configuration = null;
            if (snmpConfiguration != null) {
                configuration = AssetManagementConfiguration.Default.Clone();
                configuration.SnmpConfiguration = new MutableSnmpConfiguration(snmpConfiguration);
            }
            return configuration;
        }

        private static PrinterMakeModel MakeModel(IAssetDataCollectorProfile assetDataCollectorProfile, IAsset asset, IAssetManagementConfiguration configuration) {
            ArgumentValidator.ValidateArgumentNotNull("assetDataCollectorProfile", assetDataCollectorProfile);
            ArgumentValidator.ValidateArgumentNotNull("asset", asset);
            // Collection works on a new AssetData built from the asset's current data. It reaches
            // the asset only at the assignment below.
            IMutableAssetData assetData = new AssetData(asset.Data);
            String make = null;
            String model = null;
            try {
                assetData.Merge(assetDataCollectorProfile.Collect(new AssetProvider(asset), configuration, null));
                object value;
                // An absent key leaves the value null, while a key holding null gives an empty
                // string from Convert.ToString.
                if (assetData.TryGetValue("Asset.Make", out value)) {
                    make = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                if (assetData.TryGetValue("Asset.Model", out value)) {
                    model = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            } catch (Exception) {
            }
            // Exceptions in the try block are discarded, so whatever assetData holds at that point
            // still replaces asset.Data. The caller's asset is changed as a side effect.
            asset.Data = assetData;
            return new PrinterMakeModel(asset, make, model);
        }

    }

}
