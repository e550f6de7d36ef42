namespace ElteLix.AssetManagement.Snmp.Collectors
{
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Configuration;
    using static ElteLix.AssetManagement.Collectors.AssetDataEnums;
    using ElteLix.AssetManagement.Interfaces;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Snmp;
    using System;
    using System.Data;
    using System.Linq;
    using System.Xml.Linq;
    using ElteLix.AssetManagement.AssetDataCollectorProfile;

    /// <summary>
    /// Represents an <see cref="ISnmpAssetDataCollector"/> which provides access to printer lcd display text display data.
    /// </summary>
    public class PrinterDisplayText : AbstractAssetDataCollector, IXmlDocumentation
    {
        #region Private Members

        /// <summary>
        /// The display text column is decoded with the console localization encoding, which must
        /// already be in the collected asset data for characters beyond the default encoding to
        /// decode correctly.
        /// </summary>
        private static readonly ISnmpAssetDataCollector PrinterConsoleDisplayBufferTableCollector = Snmp.SnmpAssetDataCollector
                                                        .GetTable("#prtConsoleDisplayBufferTable", "1.3.6.1.2.1.43.16.5.1")
                                                        .Column("2", "prtConsoleDisplayBufferText", PrinterLocalizationVariableConverter.ConsoleLocalization);
        #endregion Private Members
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PrinterDisplayText"/> class.
        /// </summary>
        public PrinterDisplayText()
            : base("Printer Display Text")
        {
        }

        #endregion Constructor

        #region IAssetDataCollector Methods

        /// <summary>
        /// Performs asset data collection.
        /// </summary>
        /// <param name="asset">Represents the indexed object.</param>
        /// <param name="assetDataCollectedSoFar">Collected asset records up to the point of the <see cref="IAssetDataCollector.Collect"/>
        /// call. Useful to perform conditional logic during <see cref="IAssetDataCollector.Collect"/> in order to collect
        /// asset records based on already available collected asset records.</param>
        /// <param name="configuration">The object manager configuration.</param>
        /// <returns>A new object containing the collected asset data.</returns>
        public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
        {
            var assetData = PrinterConsoleDisplayBufferTableCollector.Collect(asset, assetDataCollectedSoFar, configuration);

            if (assetData.HasValueFor("#prtConsoleDisplayBufferTable"))
            {
                var table = assetData["#prtConsoleDisplayBufferTable"].As<DataTable>();
                // Each display line is trimmed, blank or null lines are dropped, and the rest are
                // joined with CRLF; for example "  READY " and "" give just "READY".
                var concatDisplayRows = string.Join("\r\n", table
                    .AsEnumerable()
                    .Select(dataRow => dataRow.Field<string>("prtConsoleDisplayBufferText").IfNotNull(displayLine => displayLine.Trim()))
                    .Where(displayLine => !displayLine.IsNullOrWhiteSpace())
                    .ToArray());

                // When every line is blank, DisplayText is not written at all rather than stored
                // as an empty string.
                if (!concatDisplayRows.IsNullOrWhiteSpace())
                {
                    assetData["Asset.Status.DisplayText"] = concatDisplayRows;
                    if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                    {
                        SnmpAssetDataOIDSubscriber.PublishEvent(
                            eventName: "InstructionProcessed",
                            eventArgs: new AssetCollectDebugEventArgs(name: "PrinterDisplayText", UID: GetHashCode().ToString()));
                    }
                }
            }

            return assetData;
        }

        #endregion IAssetDataCollector Methods

        #region XmlDocumentation
        /// <summary>
        /// Gets the XmlDocumentation describing what the <see cref="PrinterDisplayText"/> instruction does.
        /// </summary>
        /// <remarks> This documentation is used to generate <see cref="ElteLix.AssetManagement.AssetDataCollectorProfile.Instruction"/> documentation for the <see cref="AssetDataCollectorProfile"/>. </remarks>
        public XElement XmlDocumentation
        {
            get
            {
                const string valueComment = "Gets rows from the 'prtConsoleDisplayBufferTable' as defined in RFC 3805, all values in column 'prtConsoleDisplayBufferText' are joined with a CRLF for formatting.";

                return
                    "PrinterDisplayText"
                    .XmlDocumentationElement()
                    .XmlDocumentationAdd(new XElement("Name", Name))
                    .XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Elements")
                       .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(new Filter[0]))
                       .XmlDocumentationAdd(
                            "SnmpAssetDataCollector"
                            .XmlDocumentationElement()
                            .XmlDocumentationAdd(new XElement("Elements")
                            .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(PrinterConsoleDisplayBufferTableCollector.As<IXmlDocumentation>())))
                       )
                       )
                    .XmlDocumentationAdd(new XElement("Comment", valueComment));
            }
        }
        #endregion
    }
}
