/*
 * Replaces the toner levels in the standard supplies table with the figures from a Ricoh engine
 * toner table. For each engine row, it works out the toner type (from the numeric column, or else
 * inferred from the toner name), maps that type to a colorant name, and finds the consumable toner
 * supply rows with that colorant. When exactly one such row matches, it sets that row's Unit to
 * percent, MaxCapacity to 100 and Level to the engine figure. The supply table is changed in
 * place, and the method returns AssetData.Empty. The supply table needs a Colorant column, such as
 * the one SupplyColorantProcessor adds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    internal sealed class RicohSuppliesProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        /// <summary>
        /// These values are strings because they are put into the DataTable filter expression as
        /// quoted literals, and the unit value is written directly into the Unit cell.
        /// </summary>
        private const string Class_SupplyThatIsConsumed = "3"; // from epicMIB, prtMarkerSuppliesClassTC
        private const string Type_Toner = "3"; // from epicMIB, prtMarkerSuppliesTypeTC
        private const string Unit_Percent = "19"; // from epicMIB, prtMarkerSuppliesUnitTC

        #region Public Methods

        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            IMutableAssetData data = AssetData.Empty;

            // The supplies come from the data collected so far and the engine figures from this
            // instruction's data; if either table is missing, nothing changes.
            DataTable supplyTable = assetDataCollectedSoFar.GetValueOrDefault<DataTable>("Asset.Supplies.Supply");
            DataTable engineTonerTable = assetData.GetValueOrDefault<DataTable>("#ricohEngToner");
            if ((supplyTable != null) && (engineTonerTable != null))
            {
                // The filter is evaluated once, before the loop, and gives the expression "Class =
                // '3' AND Type = '3'".
                var consumableTonerSupplyRows = supplyTable.Select(string.Format(CultureInfo.InvariantCulture, "Class = '{0}' AND Type = '{1}'", Class_SupplyThatIsConsumed, Type_Toner));

                foreach (DataRow row in engineTonerTable.Rows)
                {
                    RicohEngTonerType? tonerType = GetTonerType(row);
                    // A missing level becomes -2, which fails the 0 to 100 range check below, so
                    // that engine row is skipped.
                    int levelPercent = row.Field<int?>("ricohEngTonerLevel") ?? -2;
                    if (levelPercent == -100) // signals "unknown level"
                    {
                        // An unknown level is reported as 10 percent instead of being dropped; for
                        // example, a raw value of -100 writes Level 10.
                        levelPercent = 10;
                    }

                    if (tonerType.HasValue && (levelPercent >= 0) && (levelPercent <= 100)) // "some remaining" signaled by 0
                    {
                        string colorant = ConvertTonerTypeToColorant(tonerType);
                        if (!string.IsNullOrEmpty(colorant))
                        {
                            // The colorant match ignores case, so a supply colorant of "Black"
                            // matches "black". A supply table without a Colorant column makes
                            // Field throw here.
                            List<DataRow> matchingRows = consumableTonerSupplyRows.Where(supplyRow => string.Compare(supplyRow.Field<string>("Colorant"), colorant, StringComparison.OrdinalIgnoreCase) == 0).ToList();
                            // When no supply rows match, or more than one does, the supplies are
                            // left untouched rather than the figure being assigned to a guessed
                            // row.
                            if (matchingRows.Count == 1)
                            {
                                DataRow sourceRow = matchingRows[0];

                                // These writes change the DataRow inside the collected supply
                                // table itself, so anyone holding that table sees the new values.
                                sourceRow["Unit"] = Unit_Percent;
                                sourceRow["MaxCapacity"] = 100;
                                sourceRow["Level"] = levelPercent;
                            }
                        }
                    }
                }
            }


            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("RicohSuppliesProcessor", this.GetHashCode().ToString()));
            }

            return data;
        }

        /// <summary>
        /// Returns null for a null type or any value not listed in the switch, and the caller then
        /// skips the row.
        /// </summary>
        private static string ConvertTonerTypeToColorant(RicohEngTonerType? tonerType)
        {
            string colorant = null;

            if (tonerType.HasValue)
            {
                switch (tonerType.Value)
                {
                    case RicohEngTonerType.BlackTonerMono:
                    // Mono black and four-colour black both map to "black".
                    case RicohEngTonerType.BlackToner4Color:
                        {
                            colorant = "black";
                            break;
                        }
                    case RicohEngTonerType.CyanToner4Color:
                        {
                            colorant = "cyan";
                            break;
                        }
                    case RicohEngTonerType.MagentaToner4Color:
                        {
                            colorant = "magenta";
                            break;
                        }
                    case RicohEngTonerType.YellowToner4Color:
                        {
                            colorant = "yellow";
                            break;
                        }
                    case RicohEngTonerType.RedTonerMono:
                        {
                            colorant = "red";
                            break;
                        }
                    default:
                        break;
                }
            }

            return colorant;
        }

        private static RicohEngTonerType? GetTonerType(DataRow row)
        {
            int? tonerTypeInt = row.Field<int?>("ricohEngTonerType");
            if (tonerTypeInt == null)
            {
                // not all models support the toner type, so look at the toner name
                return InferTonerType(row);
            }
            else
            {
                // The cast accepts any integer, and values not named in the enum are later dropped
                // by ConvertTonerTypeToColorant.
                return (RicohEngTonerType)tonerTypeInt.Value;
            }
        }

        /// <summary>
        /// The name checks run in order and the first match wins, so a name containing both "BLACK"
        /// and "CYAN" counts as black. The exact name "TONER" also counts as black, and a name that
        /// matches nothing gives null.
        /// </summary>
        private static RicohEngTonerType? InferTonerType(DataRow row)
        {
            RicohEngTonerType? tonerType = null;


            string nameFromModel = row.Field<string>("ricohEngTonerName");
            if (!string.IsNullOrEmpty(nameFromModel))
            {
                // Upper-casing makes the substring checks below independent of case.
                nameFromModel = nameFromModel.ToUpperInvariant();
                if (nameFromModel.Contains("BLACK")
                   || nameFromModel == "TONER") // SP830, SP5200DN
                {
                    tonerType = RicohEngTonerType.BlackTonerMono;
                }
                else if (nameFromModel.Contains("RED"))
                {
                    tonerType = RicohEngTonerType.RedTonerMono; // SP4210MP
                }
                else if (nameFromModel.Contains("CYAN"))
                {
                    tonerType = RicohEngTonerType.CyanToner4Color;
                }
                else if (nameFromModel.Contains("MAGENTA"))
                {
                    tonerType = RicohEngTonerType.MagentaToner4Color;
                }
                else if (nameFromModel.Contains("YELLOW"))
                {
                    tonerType = RicohEngTonerType.YellowToner4Color;
                }
            }

            return tonerType;
        }

        #endregion

        #region XML Documentation

        public XElement XmlDocumentation
        {
            get
            {
                // keep short, it appears as a comment in every profile
                return new XElement("Comment", "Substitute in private RicohEngToner figures for the standard prtMarkerSupplies rows");
            }
        }
        #endregion

        #region Private Types and Constants

        /// <summary>
        /// These values are compared with the ricohEngTonerType column through the cast in
        /// GetTonerType; numbers not listed here produce no colorant.
        /// </summary>
        private enum RicohEngTonerType : int
        {
            BlackTonerMono = 3,
            RedTonerMono = 4,

            // seems like 4-colors in colour machines the order is different from drum!
            CyanToner4Color = 10,
            MagentaToner4Color = 11,
            YellowToner4Color = 12,
            BlackToner4Color = 13,
        }


        #endregion
    }
}
