/*
 * Adds a Colorant column to the supplies table in assetData. Each supply row's ColorantIndex is
 * looked up in the marker colorant table, matching the row whose ROW_IDENTIFIER ends in "."
 * followed by the index, and the ColorantIndex column is then dropped. The table is changed in
 * place, and the method returns a new empty AssetData. A row whose index cannot be converted is
 * logged and keeps a null Colorant.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;

using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;

using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    internal sealed class SupplyColorantProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        #region Public Methods

        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            DataTable supplyMarkerTable = assetData.GetValueOrDefault<DataTable>("Asset.Supplies.Supply");
            if (supplyMarkerTable != null)
            {
                // Columns.Add throws DuplicateNameException when Colorant already exists, so this
                // processor may run only once per supplies table.
                supplyMarkerTable.Columns.Add("Colorant", typeof(String));

                DataTable supplyColorantTable = assetData.GetValueOrDefault<DataTable>("#prtMarkerColorantTable");
                // The lookup runs only when the colorant table has a Value column and the supplies
                // have ColorantIndex; otherwise every Colorant stays DBNull.
                if ((supplyColorantTable != null) && supplyColorantTable.Columns.Contains("Value") && supplyMarkerTable.Columns.Contains("ColorantIndex"))
                {
                    supplyMarkerTable.AsEnumerable().ForEach(supply =>
                    {
                        int? colorantIndex = GetColorantIndex(asset, supply);

                        if (colorantIndex.HasValue)
                        {
                            // The leading dot keeps index 2 from matching an identifier ending in
                            // "12": "x.1.2" matches, "x.1.12" does not. The first matching row
                            // wins.
                            var colorant = supplyColorantTable.AsEnumerable().FirstOrDefault(row => ((string)row["ROW_IDENTIFIER"]).EndsWith("." + colorantIndex));
                            if (colorant != null)
                            {
                                supply["Colorant"] = (string)colorant["Value"];
                            }
                        }
                    });
                }

                // The index column is dropped even when no lookup happened. If the column does not
                // exist, nothing is removed.
                if (supplyMarkerTable.Columns.Contains("ColorantIndex"))
                {
                    supplyMarkerTable.Columns.Remove("ColorantIndex");
                }
            }

            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("SupplyColorantProcessor", this.GetHashCode().ToString()));
            }

            // The result carries no data, because all of this processor's work is done on the
            // supplies table in place.
            return new AssetData();
        }

        private static int? GetColorantIndex(IAsset asset, DataRow supply)
        {
            // The raw value is kept so the log message can report its type and content when the
            // conversion fails.
            object colorantIndexValueFromMibBrowser = supply["ColorantIndex"];

            int? colorantIndex = null;
            try
            {
                // A string such as "3" converts to 3. DBNull throws InvalidCastException and "abc"
                // throws FormatException; both are logged, and null is returned.
                colorantIndex = Convert.ToInt32(supply["ColorantIndex"]);
            }
            catch (Exception)
            {
                Logger.LogError("[SupplyColorantProcessor] (GetColorantIndex) ColorantIndex type of '{0}' and value '{1}' for device '{2}' was unexpected.", colorantIndexValueFromMibBrowser.GetType().Name, colorantIndexValueFromMibBrowser, asset.ToString());
            }
            return colorantIndex;
        }

        #endregion

        #region XML Documentation

        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationAdd(
                               XmlDocumentationExtensions.XmlDocumentationAdd(
                                   XmlDocumentationExtensions.XmlDocumentationElement("SupplyColorantProcessor"),
                                   new XElement("Key", this.GetHashCode().ToString())),
                               new XElement("Description", String.Format("Looks up the supply ColorantIndex in the prtMarkerColorantTable and substitutes the value as the Colorant property.")));
            }
        }
        #endregion
    }
}
