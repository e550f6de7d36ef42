/*
 * Corrects the black toner level in previously collected supply data for a printer, using a
 * maintenance string collected from the same device. Process finds the black toner row in the
 * "Asset.Supplies.Supply" table. When that row's unit is not percent, or its level or capacity is
 * negative, it asks DecodeTonerPercentage to pull a 0–100 value out of the maintenance string. It
 * then rewrites the row in place as that percentage out of 100.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    /// <summary>
    /// Manipulate black toner level determinations for select bizhub models.
    /// </summary>
    internal sealed class KMSuppliesProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        public KMSuppliesProcessor()
        {
        }

        /// <summary>
        /// Returns a new, empty AssetData on every path. Any correction is written straight into
        /// the matching DataRow of the collected supply table, not into the returned data.
        /// </summary>
        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            IMutableAssetData result = new AssetData();
            var bkMaintenance = assetData.GetValueOrDefault<string>("#kmInfoMaintenance");
            // Without the maintenance string there is nothing to decode, so the supply table is
            // left untouched.
            if (bkMaintenance == null)
            {
                return result;
            }
            // attempt to get black toner counts
            try
            {
                var supplyTable = assetDataCollectedSoFar.GetValueOrDefault<DataTable>("Asset.Supplies.Supply");
                var supply = supplyTable?.AsEnumerable().FirstOrDefault(row =>
                    row.Field<string>("Type") == ((int)ElteLix.AssetManagement.Collectors.AssetDataEnums.SupplyType.Toner).ToString()
                    && string.Compare(row.Field<string>("Colorant"), "black", StringComparison.OrdinalIgnoreCase) == 0);
                // Only the first row matching the toner type and "black" colorant, compared
                // case-insensitively, is considered.
                if (supply != null)
                {
                    // process if the supply unit is anything other then "percent" or supply levels / capacity are bad
                    if (supply.Field<string>("Unit") != ((int)ElteLix.AssetManagement.Collectors.AssetDataEnums.SupplyUnit.Percent).ToString()
                        || int.Parse(supply.Field<string>("Level")) < 0
                        || int.Parse(supply.Field<string>("MaxCapacity")) < 0)
                    {
                        // The level and capacity checks run only when the unit is already percent.
                        // A missing or non-numeric value makes int.Parse throw, which lands in the
                        // catch below and skips the adjustment.
                        var blackTonerPercentage = DecodeTonerPercentage(bkMaintenance);
                        if (blackTonerPercentage != null)
                        {
                            Logger.LogVerbose("[KMSuppliesProcessor] (Process) Adjusting black toner to {0}%.", blackTonerPercentage);
                            supply.SetField("Level", blackTonerPercentage.Value);
                            supply.SetField("MaxCapacity", 100);
                            supply.SetField("Unit", (int)ElteLix.AssetManagement.Collectors.AssetDataEnums.SupplyUnit.Percent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a bad row never stops the processor from
                // returning.
                Logger.LogError("[KMSuppliesProcessor] (Process) Failed to process supply data. {0}", ex.Message);
            }
            // In profile debugging mode, each call publishes an event keyed by this instance's
            // hash code.
            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("KMSuppliesProcessor", this.GetHashCode().ToString()));
            }
            return result;
        }

        private static int? DecodeTonerPercentage(string maintenanceInfo)
        {
            int? tonerValue = null;
            // Each character is one byte, so offsets match the raw record layout.
            var maintenanceInfoBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(maintenanceInfo);
            // loop until there is enough room for 2 bytes record_id and length, followed by any value
            int position = 0;
            // A record is an id byte, one byte the loop skips, a length byte and then that many
            // value bytes. The condition keeps the length byte at position + 2 in range.
            while (position + 2 < maintenanceInfoBytes.Length)
            {
                // get the next record
                var recordID = maintenanceInfoBytes[position];
                var valueLength = (int)maintenanceInfoBytes[position + 2];
                // The position + 6 check guarantees all four value bytes at position + 3 to
                // position + 6 exist before they are read.
                if (recordID == 111 && valueLength == 4 && position + 6 < maintenanceInfoBytes.Length)
                {
                    // The value is stored big-endian, so on little-endian hosts its bytes are
                    // reversed in place first. This is harmless because the loop stops right
                    // after.
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(maintenanceInfoBytes, position + 3, 4);
                    }
                    tonerValue = BitConverter.ToInt32(maintenanceInfoBytes, position + 3);
                    break;
                }
                // Skips the header and the value. For example, a record with length 2 at position
                // 0 moves the next read to position 5.
                position += 3 + valueLength;
            }
            if (tonerValue.HasValue && tonerValue.Value >= 0 && tonerValue.Value <= 10000)
            {
                // Integer division maps 0–10000 onto 0–100. For example, bytes 00 00 1D 7E give
                // 7550, which becomes 75.
                return tonerValue.Value / 100;
            }
            return null;
        }

        /// <summary>
        /// Builds a fresh element on each read, with the same hash-code key that the debug event
        /// uses.
        /// </summary>
        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("KMSuppliesProcessor")
                    .XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Description", $"Decodes black toner levels for select bizhub models."));
            }
        }
    }
}
