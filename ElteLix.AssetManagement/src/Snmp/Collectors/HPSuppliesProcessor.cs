using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    /// <summary>
    /// Provides the HP 'supplies' based on data supplied by the agent.
    /// </summary>
    internal sealed class HPSuppliesProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        /// <inheritdoc />
        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            // This processor add the following extra/missing data:
            //   For HP toner level item found in single HP proprietary OID.
            var hpResultData = new AssetData();

            // For some newer LaserJet models level of black toner is not always available in standard Supplies table, check secret OID on those devices and enhance values with it...
            var secretTonerData = assetData.GetValueOrDefault<string>("#hpSecretTonerInfo");
            // This table comes from data collected so far, and its row is changed in place rather
            // than returned in the result.
            var suppliesData = assetDataCollectedSoFar.GetValueOrDefault<DataTable>("Asset.Supplies.Supply");

            // Only devices that report exactly one supply row are handled, because that row is
            // taken to be black toner.
            if (secretTonerData != null && suppliesData != null && suppliesData.Rows.Count == 1)
            {
                // Check for secret OID specific data...
                try
                {
                    var blackTonerRow = suppliesData.Rows[0]; // Note: Only 1 row set at this point (because Black toner has a SNMP index of '1' and the secret OID is only checked in this 'narrow' condition)
                    // Field<int> throws when Level is DBNull; the catch below logs that case and
                    // leaves the row unchanged.
                    var blackTonerLevel = blackTonerRow.Field<int>("Level");
                    // A negative level means the standard table gave no usable reading, and only
                    // then is the private value used.
                    if (blackTonerLevel < 0) // If level not reported by the "generic" toner OID we can try the secret OID...
                    {
                        int tonerLevel = -1;
                        Match match = tonerLevelRegex.Match(secretTonerData);
                        // Only a value from 0 to 100 is accepted, and it is stored as a percentage
                        // of a capacity of 100. For example, "tonerLevel=42," gives a level of 42
                        // with a capacity of 100.
                        if (match.Success && match.Groups.Count == 2 && int.TryParse(match.Groups[1].Value, out tonerLevel) && tonerLevel >= 0 && tonerLevel <= 100)
                        {
                            // NOTE: Found new toner level in secret OID...
                            blackTonerRow.SetField("Level", tonerLevel);
                            blackTonerRow.SetField("MaxCapacity", 100);
                            blackTonerRow.SetField("Unit", (int)AssetDataEnums.SupplyUnit.Percent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("[HPSuppliesProcessor] (Process) Failed to process supply data. {0}", ex.Message);
                }
            }

            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                SnmpAssetDataOIDSubscriber.PublishEvent(
                    "InstructionProcessed", new AssetCollectDebugEventArgs("HPSuppliesProcessor", this.GetHashCode().ToString()));
            // This result is always empty, because the supplies table was already updated in
            // place.
            return hpResultData;
        }

        /// <inheritdoc />
        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("HPSuppliesProcessor")
                        .XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                        .XmlDocumentationAdd(new XElement("Description", string.Format(@"Attempts to obtain missing black toner level from private LaserJet OID.")));
            }
        }

        /// <summary>
        /// The trailing comma is required, so a value at the very end of the string with no comma
        /// after it does not match.
        /// </summary>
        private static readonly Regex tonerLevelRegex = new Regex(@"tonerLevel=(\d+),", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
