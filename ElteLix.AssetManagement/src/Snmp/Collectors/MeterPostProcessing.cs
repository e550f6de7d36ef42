namespace ElteLix.AssetManagement.Snmp.Collectors
{
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.AssetDataCollectorProfile;
    using ElteLix.AssetManagement.Interfaces;
    using ElteLix.AssetManagement.Library.Logging;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Represents an <see cref="IAssetDataProcessor"/> which will do post collection processing
    /// on the <see cref="IAssetData"/> associated with <see cref="IAsset"/>.
    /// </summary>
    internal sealed class MeterPostProcessing : IAssetDataProcessor, IXmlDocumentation
    {
        /// <summary>
        /// Generate an instance of the <see cref="MeterPostProcessing"/>. 
        /// </summary>
        public MeterPostProcessing()
        { }

        /// <summary>
        /// Performs post collection processing on the <see cref="IAssetData"/> in the context of <see cref="IAsset"/>.
        /// </summary>
        /// <param name="asset">The <see cref="IAsset"/> whose <see cref="IAssetData"/> is being processed.</param>
        /// <param name="assetData">The <see cref="IAssetData"/> which will be the result of this processor.</param>
        /// <param name="assetDataCollectedSoFar"> The <see cref="IAssetData"/> that has been collected so far; useful for analysis.</param>
        /// <returns>A <see cref="IMutableAssetData"/> containing the processed <see cref="IAssetData"/>.</returns>
        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            var result = new AssetData();
            // Every key starting with "Asset.Meters." in the data collected so far is rewritten
            // into the new result, so this processor's output holds only meter entries and their
            // discarded copies.
            EnforceMeterTypeAndConstraints(result, assetDataCollectedSoFar, asset.ToString());
            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                SnmpAssetDataOIDSubscriber.PublishEvent(
                    eventName: "InstructionProcessed",
                    eventArgs: new AssetCollectDebugEventArgs(
                        name: "MeterPostProcessing",
                        UID: GetHashCode().ToString()));
            }

            return result;
        }

        #region XmlDocumentation 
        /// <summary>
        /// Gets the XmlDocumentation describing what the <see cref="MeterPostProcessing"/> instructi0on does. 
        /// </summary>
        /// <remarks>This documentation is used to generate <see cref="ElteLix.AssetManagement.AssetDataCollectorProfile.Instruction"/> documentation for the <see cref="AssetDataCollectorProfile"/>.</remarks>
        public XElement XmlDocumentation
        {
            get
            {
                const string description = "Performs meter tidy ups.";
                return
                    "MeterPostProcessing"
                    .XmlDocumentationElement()
                    .XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Description", string.Format(CultureInfo.CurrentCulture, description)));
            }
        }
        #endregion

        #region Helpers. 
        /// <summary>
        /// Performs meter value processing, in particular ensuring the value type is integral.
        /// </summary>
        /// <param name="assetData"></param>
        /// <param name="assetDataCollectedSoFar"></param>
        /// <param name="assetName">The name of the asset which collected this data.</param>
        private static void EnforceMeterTypeAndConstraints(IMutableAssetData assetData, IAssetData assetDataCollectedSoFar, string assetName)
        {
            // The keys are copied with ToList before iterating, so the loop body never enumerates
            // the source collection while writing results.
            assetDataCollectedSoFar
            .Keys
            .Where(key => key.StartsWith("Asset.Meters.", StringComparison.OrdinalIgnoreCase))
            .ToList()
            .ForEach(key =>
            {
                object meterReading = null;
                try
                {
                    meterReading = assetDataCollectedSoFar[key];
                    if (meterReading == DBNull.Value)
                    {
                        Logger.LogVerbose(
                        "[MeterPostProcessing] (EnforceMeterTypeAndConstraints) "
                        + "The '{0}' meter value for device '{1}' was DBNull and will be discarded.",
                            key,
                            assetName);

                        // A rejected reading is kept under the key with a leading "-", so it is
                        // neither reported as a meter nor lost; for example a DBNull
                        // "Asset.Meters.Total" is stored as "-Asset.Meters.Total".
                        assetData["-" + key] = meterReading;
                    }
                    else
                    {
                        // Convert.ChangeType parses strings with the current culture and rounds
                        // fractional numbers, so "1234" becomes 1234 and 12.6 becomes 13.
                        var convertedMeterReading = (long)Convert.ChangeType(meterReading, TypeCode.Int64, CultureInfo.CurrentCulture);
                        // Zero counts as a valid reading; only values below zero are set aside.
                        if (convertedMeterReading < 0L)
                        {
                            Logger.LogVerbose(
                            "[MeterPostProcessing] (EnforceMeterTypeAndConstraints) "
                            + "The '{0}' meter value of {1} for device '{2}' was negative and will be discarded.",
                            key,
                            convertedMeterReading,
                            assetName);

                            assetData["-" + key] = convertedMeterReading;
                        }
                        else
                        {
                            assetData[key] = convertedMeterReading;
                        }
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    Logger.LogError(
                    "[MeterPostProcessing] (EnforceMeterTypeAndConstraints) "
                    + "The '{0}' meter value of '{1}' for device '{2}' could not be converted to an integer and will be discarded.",
                    key,
                    meterReading,
                    assetName);

                    assetData["-" + key] = meterReading;
                }
            });
        }
        #endregion
    }
}
