/*
 * Looks up a printer's make, model and serial number through the "Printer Make and Model and
 * Serial Number" collector profile. It works for a single address or asset, or in parallel for
 * every asset an IAssetProvider yields. Each public overload resolves the configuration through
 * GetConfiguration and hands off to MakeModelSerialNumber. That method merges freshly collected
 * data into a copy started from the asset's data and extracts three keys. It stores the merged
 * data back on the asset and returns the values together with the asset.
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
    /// Built only by the static factory methods. Any of the three strings is null when its key was
    /// missing or collection threw before it was read.
    /// </summary>
    public class PrinterMakeModelSerialNumber {

        // ====================================================================
        // Constructors
        // ====================================================================

        private PrinterMakeModelSerialNumber(IAsset asset, String make, String model, String serialNumber) {
            Asset  = asset;
            Make   = make;
            Model  = model;
            SerialNumber = serialNumber;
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

        public String SerialNumber {
            get;
            private set;
        }

        // ====================================================================
        // Methods
        // ====================================================================

        public static PrinterMakeModelSerialNumber GetMakeModelSerialNumber(String networkAddress) {
            return GetMakeModelSerialNumber(networkAddress, null);
        }

        public static PrinterMakeModelSerialNumber GetMakeModelSerialNumber(String networkAddress, ISnmpConfiguration snmpConfiguration) {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("networkAddress", networkAddress);
            // The address becomes a new Asset, so address lookups share the asset-based path. The
            // validator first rejects a null or empty string.
            return GetMakeModelSerialNumber((IAsset)new AssetManagement.Asset.Asset(networkAddress), snmpConfiguration);
        }

        public static PrinterMakeModelSerialNumber GetMakeModelSerialNumber(IAsset asset) {
            return GetMakeModelSerialNumber(asset, null);
        }

        public static PrinterMakeModelSerialNumber GetMakeModelSerialNumber(IAsset asset, ISnmpConfiguration snmpConfiguration) {
            ArgumentValidator.ValidateArgumentNotNull("asset", asset);
            // The profile is fetched by name on each single-asset call. GetConfiguration may pass
            // null on to MakeModelSerialNumber.
            return MakeModelSerialNumber(AssetDataCollectorProfileFactory.Factory.Profile("Printer Make and Model and Serial Number"), asset, GetConfiguration(snmpConfiguration));
        }

        public static IEnumerable<PrinterMakeModelSerialNumber> GetMakeModelSerialNumber(IAssetProvider assetProvider) {
            return GetMakeModelSerialNumber(assetProvider, null);
        }

        public static IEnumerable<PrinterMakeModelSerialNumber> GetMakeModelSerialNumber(IAssetProvider assetProvider, ISnmpConfiguration snmpConfiguration) {
            ArgumentValidator.ValidateArgumentNotNull("assetProvider", assetProvider);
            // Both values are computed once outside the query, so every asset uses the same
            // profile and configuration.
            var configuration = GetConfiguration(snmpConfiguration);
            var assetDataCollectorProfile = AssetDataCollectorProfileFactory.Factory.Profile("Printer Make and Model and Serial Number");
            // The degree of parallelism comes from AssetManagementConfiguration.Default, not from
            // the configuration built above. ToList forces every asset to be collected before the
            // method returns. Without AsOrdered, the list order may differ from the provider's
            // order.
            return
                assetProvider.AsParallel().WithDegreeOfParallelism(AssetManagement.Configuration.AssetManagementConfiguration.Default.CollectionSettings.ConcurrencyLimit).Select(
                asset => MakeModelSerialNumber(assetDataCollectorProfile, asset, configuration)).ToList();
        }

        // --------------------------------------------------------------------

        private static IAssetManagementConfiguration GetConfiguration(ISnmpConfiguration snmpConfiguration) {
            // With a null argument this returns null. With a non-null argument it clones Default
            // and swaps in a mutable copy of the SNMP settings, so the shared defaults are left
            // unchanged.
            MutableAssetManagementConfiguration configuration = null;
            if (snmpConfiguration != null) {
                configuration = AssetManagementConfiguration.Default.Clone();
                configuration.SnmpConfiguration = new MutableSnmpConfiguration(snmpConfiguration);
            }
            return configuration;
        }

        private static PrinterMakeModelSerialNumber MakeModelSerialNumber(IAssetDataCollectorProfile assetDataCollectorProfile, IAsset asset, IAssetManagementConfiguration configuration) {
            ArgumentValidator.ValidateArgumentNotNull("assetDataCollectorProfile", assetDataCollectorProfile);
            ArgumentValidator.ValidateArgumentNotNull("asset", asset);
            // Gathering happens on this separate AssetData, which starts from the asset's current
            // data. asset.Data is replaced only after the try block.
            IMutableAssetData assetData = new AssetData(asset.Data);
            String make = null;
            String model = null;
            String serialNumber = null;
            try {
                assetData.Merge(assetDataCollectorProfile.Collect(new AssetProvider(asset), configuration, null));
                object value;
                // The three keys are read independently, so a missing make does not stop the model
                // or serial number from being read.
                if (assetData.TryGetValue("Asset.Make", out value)) {
                    make = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                if (assetData.TryGetValue("Asset.Model", out value)) {
                    model = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                if (assetData.TryGetValue("Asset.SerialNumber", out value)) {
                    // Convert.ToString turns a stored null into an empty string, so an empty
                    // SerialNumber means the key existed, and a null SerialNumber means it did not
                    // or was never reached.
                    serialNumber = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            } catch (Exception) {
            }
            // Any exception from collection or conversion was swallowed above. The asset still
            // receives assetData in whatever state it reached, and values read before the failure
            // are kept in the result.
            asset.Data = assetData;
            return new PrinterMakeModelSerialNumber(asset, make, model, serialNumber);
        }

    }
}
