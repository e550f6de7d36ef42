/*
 * Works out which text encodings to use for a printer's general and console strings by reading two
 * localization indices over SNMP and then the character set code stored at each index. Collect
 * first reads the indices, then CollectLocalizationData builds a per-call collector for the
 * character set values, ApplyVendorOverrides may adjust the general code, and
 * DetermineLocalizationEncoding turns each code into an encoding name. The results go under
 * "LocalizationGeneralCurrentEncoding" and "LocalizationConsoleEncoding", the keys
 * PrinterLocalizationVariableConverter reads to decode octet strings. Translated encodings are
 * kept in a static cache shared by all instances, keyed by the trimmed character set code.
 */
namespace ElteLix.AssetManagement.Snmp.Collectors
{
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Configuration;
    using ElteLix.AssetManagement.Interfaces;
    using ElteLix.AssetManagement.Library;
    using ElteLix.AssetManagement.Library.Collections;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;
    using ElteLix.AssetManagement.Library.Snmp;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml.Linq;
    using ElteLix.AssetManagement.AssetDataCollectorProfile;

    /// <summary>
    /// Represents an <see cref="AssetDataCollector"/> which gathers the localization information for printer strings
    /// that do not indicate their encoding.
    /// </summary>
    public class PrinterLocalization : AbstractAssetDataCollector, IXmlDocumentation
    {
        #region Constants

        /// <summary>
        /// Static, so every instance and every asset shares it; a code translated once is later
        /// served from here instead of calling TranslateCharacterSetToEncoding again.
        /// </summary>
        private static ConcurrentDictionary<string, Encoding> encodingCache = new ConcurrentDictionary<string, Encoding>();
        /// <summary>
        /// The first two keys hold the device's localization indices, and the two CharSet keys hold
        /// the character set codes read at those indices; all four are intermediate values inside
        /// the returned asset data.
        /// </summary>
        private const string GeneralCurrentLocalizationKey = "#prtGeneralCurrentLocalization";
        private const string GeneralCurrentLocalizationCharSetKey = "#prtGeneralCurrentLocalizationCharacterSet";
        private const string ConsoleLocalizationKey = "#prtConsoleLocalization";
        private const string ConsoleLocalizationCharSetKey = "#prtConsoleLocalizationCharacterSet";

        #endregion

        #region Data.
        /// <summary>
        /// Reads the general and console localization indices as integers into the two index keys,
        /// which GetLocalizationIndex later unboxes with an int cast.
        /// </summary>
        private static readonly ISnmpAssetDataCollector PrinterLocalizationValuesCollector =
            Snmp.SnmpAssetDataCollector
            .GetValues(global::ElteLix.AssetManagement.AssetDataCollectorProfile.SnmpValuesMode.Specified)
            .Value<int>("1.3.6.1.2.1.43.5.1.1.2.1", GeneralCurrentLocalizationKey)
            .Value<int>("1.3.6.1.2.1.43.5.1.1.10.1", ConsoleLocalizationKey);

        /// <summary>
        /// Maps a numeric character set code to a name passed to Encoding.GetEncoding; it is used
        /// only when the code parses as an integer. Several codes share one name (15 and 17 both
        /// give "Shift_JIS"), so the lookup is many-to-one.
        /// </summary>
        private static readonly Dictionary<int, string> CharacterSetCodeToEncodingNameMap = new Dictionary<int, string>
            {
                { 3, "US-ASCII" },
                { 4, "ISO-8859-1" },
                { 5, "ISO-8859-2" },
                { 6, "ISO-8859-3" },
                { 7, "ISO-8859-4" },
                { 8, "ISO-8859-5" },
                { 9, "ISO-8859-6" },
                { 10, "ISO-8859-7" },
                { 11, "ISO-8859-8" },
                { 12, "ISO-8859-9" },
                { 13, "ISO-8859-10" },
                { 15, "Shift_JIS" },
                { 16, "ISO-2022-JP" },
                { 17, "Shift_JIS" },
                { 18, "EUC-JP" },
                { 36, "ks_c_5601-1987" },
                { 37, "ISO-2022-KR" },
                { 38, "EUC-KR" },
                { 39, "ISO-2022-JP" },
                { 40, "ISO-2022-JP-2" },
                { 103, "UTF-7" },
                { 104, "ISO-2022-CN" },
                { 105, "ISO-2022-CN-EXT" },
                { 106, "UTF-8" },
                { 109, "ISO-8859-13" },
                { 110, "ISO-8859-14" },
                { 111, "ISO-8859-15" },
                { 112, "ISO-8859-16" },
                { 113, "GBK" },
                { 114, "GB18030" },
                { 1000, "UTF-16" },
                { 1001, "UTF-32" },
                { 1012, "UTF-7" },
                { 1013, "unicodeFFFE" },
                { 1014, "UTF-16" },
                { 1015, "UTF-16" },
                { 1017, "UTF-32" },
                { 1018, "UTF-32BE" },
                { 1019, "UTF-32" },
                { 2001, "ISO-8859-1" },
                { 2002, "ISO-8859-2" },
                { 2003, "ISO-8859-9" },
                { 2004, "UTF-8" },
                { 2009, "ISO-8859-1" },
                { 2010, "IBM852" },
                { 2011, "IBM437" },
                { 2013, "IBM862" },
                { 2016, "IBM-Thai" },
                { 2024, "csWindows31J" },
                { 2025, "GB2312" },
                { 2026, "Big5" },
                { 2028, "IBM037" },
                { 2029, "IBM038" },
                { 2030, "IBM273" },
                { 2031, "IBM274" },
                { 2032, "IBM275" },
                { 2033, "IBM277" },
                { 2034, "IBM278" },
                { 2035, "IBM280" },
                { 2036, "IBM281" },
                { 2037, "IBM284" },
                { 2038, "IBM285" },
                { 2039, "IBM290" },
                { 2040, "IBM297" },
                { 2041, "IBM420" },
                { 2042, "IBM423" },
                { 2043, "IBM424" },
                { 2044, "IBM500" },
                { 2045, "IBM851" },
                { 2046, "IBM855" },
                { 2047, "IBM857" },
                { 2048, "IBM860" },
                { 2049, "IBM861" },
                { 2050, "IBM863" },
                { 2051, "IBM864" },
                { 2052, "IBM865" },
                { 2053, "IBM868" },
                { 2054, "IBM869" },
                { 2055, "IBM870" },
                { 2056, "IBM871" },
                { 2057, "IBM880" },
                { 2058, "IBM891" },
                { 2059, "IBM903" },
                { 2060, "IBM904" },
                { 2061, "IBM905" },
                { 2062, "IBM918" },
                { 2063, "IBM1026" },
                { 2084, "KOI8-R" },
                { 2086, "IBM866" },
                { 2088, "KOI8-U" },
                { 2089, "IBM00858" },
                { 2090, "IBM00924" },
                { 2091, "IBM01140" },
                { 2092, "IBM01141" },
                { 2093, "IBM01142" },
                { 2094, "IBM01143" },
                { 2095, "IBM01144" },
                { 2096, "IBM01145" },
                { 2097, "IBM01146" },
                { 2098, "IBM01147" },
                { 2099, "IBM01148" },
                { 2100, "IBM01149" },
                { 2108, "EUC-JP" },
                { 2109, "WINDOWS-874" },
                { 2250, "WINDOWS-1250" },
                { 2251, "WINDOWS-1251" },
                { 2252, "WINDOWS-1252" },
                { 2253, "WINDOWS-1253" },
                { 2254, "WINDOWS-1254" },
                { 2255, "WINDOWS-1255" },
                { 2256, "WINDOWS-1256" },
                { 2257, "WINDOWS-1257" },
                { 2258, "WINDOWS-1258" },
                { 2259, "TIS-620" },
                { 2260, "ISO-2022-JP" },
            };
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PrinterLocalization"/> class.
        /// </summary>
        public PrinterLocalization()
            : base("Printer Localization")
        {
        }

        #endregion

        #region AbstractObjectManagerDataCollector Overrides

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
            // Either destination key already present means encodings were worked out earlier in
            // this collection run, so no SNMP queries are repeated and nothing new is added.
            if (AlreadyCollected(assetDataCollectedSoFar))
            {
                return AssetData.Empty;
            }

            // The index values collected here are also the context CollectLocalizationData reads
            // its indices from, so this call must come first.
            var assetData = PrinterLocalizationValuesCollector.Collect(asset, assetDataCollectedSoFar, configuration);
            assetData.Merge(
                CollectLocalizationData(asset,
                assetData,
                configuration));

            // Runs before DetermineLocalizationEncoding because it may rewrite the general
            // character set code that the next line translates.
            ApplyVendorOverrides(assetData, assetDataCollectedSoFar.GetValueOrDefault<string>("Asset.Make"));
            DetermineLocalizationEncoding(assetData, GeneralCurrentLocalizationCharSetKey, "LocalizationGeneralCurrentEncoding");
            DetermineLocalizationEncoding(assetData, ConsoleLocalizationCharSetKey, "LocalizationConsoleEncoding");

            return assetData;
        }

        #endregion AbstractObjectManagerDataCollector Overrides

        #region Helpers

        /// <summary>
        /// Appends the localization index to the OID prefix, so index 2 queries
        /// "1.3.6.1.2.1.43.7.1.1.4.1.2", and stores the string result under the given character set
        /// key.
        /// </summary>
        private static void AddValue(ISnmpAssetDataCollector collector, int localizationIndex, string localizationCharSetName)
        {
            collector.Value<string>("1.3.6.1.2.1.43.7.1.1.4.1." + localizationIndex, localizationCharSetName);
        }

        private static bool AlreadyCollected(IAssetData assetDataCollectedSoFar)
        {
            // Checks the two keys that DetermineLocalizationEncoding writes at the end of Collect.
            return assetDataCollectedSoFar.HasValueFor("LocalizationGeneralCurrentEncoding")
                || assetDataCollectedSoFar.HasValueFor("LocalizationConsoleEncoding");
        }

        private static void ApplyVendorOverrides(IMutableAssetData localizationData, string vendor)
        {
            // Without a make, no vendor rule can match, so the codes are left as collected.
            if (string.IsNullOrEmpty(vendor))
            {
                return;
            }

            // Trimmed so that padding around the value does not stop it from equalling "2009"; a
            // missing value stays null.
            string generalCharSetCode = ((IAssetData)localizationData).GetValueOrDefault<string>(GeneralCurrentLocalizationCharSetKey)
                .IfNotNull(s => s.Trim());

            string consoleCharSetCode = ((IAssetData)localizationData).GetValueOrDefault<string>(ConsoleLocalizationCharSetKey)
                .IfNotNull(s => s.Trim());

            // Applies only to makes matching "*LEXMARK*" whose general code is "2009" and whose
            // console code differs; the general code is then replaced by the console code, so both
            // strings decode with the same encoding.
            if (vendor.Like("*LEXMARK*") &&
                generalCharSetCode == "2009" &&  // someone set the character set to more of an english character set.
                consoleCharSetCode != generalCharSetCode   // but console was still taiwanese?
                )
            {
                localizationData[GeneralCurrentLocalizationCharSetKey] = consoleCharSetCode;
            }
        }

        /// <summary>
        /// Returns only the character set values, which Collect merges into the index data.
        /// </summary>
        private static IMutableAssetData CollectLocalizationData(
            IAsset asset,
            IAssetData localizationData,
            IAssetManagementConfiguration configuration)
        {
            // A new collector is built on each call because the OIDs it queries depend on the
            // indices this particular device reported.
            ISnmpAssetDataCollector localizationValueCollector = new SnmpAssetDataValueCollector(global::ElteLix.AssetManagement.AssetDataCollectorProfile.SnmpValuesMode.Specified);
            var generalCurrentLocalizationIndex = GetLocalizationIndex(localizationData, GeneralCurrentLocalizationKey);
            var consoleCurrentLocalizationIndex = GetLocalizationIndex(localizationData, ConsoleLocalizationKey);
            // True only when the general index exists and equals the console index; with both at
            // 2, one query is made and its result is copied to the console key below.
            var generalAndConsoleAreTheSame = generalCurrentLocalizationIndex.HasValue && generalCurrentLocalizationIndex == consoleCurrentLocalizationIndex;

            if (generalCurrentLocalizationIndex != null)
            {
                // A missing or non-positive general index adds no query, so the general character
                // set key stays absent.
                AddValue(localizationValueCollector, generalCurrentLocalizationIndex.Value, GeneralCurrentLocalizationCharSetKey);
            }

            // If both general and console have the SAME index, we'll only pull back the character set once but use it for both values.
            if (!generalAndConsoleAreTheSame && consoleCurrentLocalizationIndex != null)
            {
                AddValue(localizationValueCollector, consoleCurrentLocalizationIndex.Value, ConsoleLocalizationCharSetKey);
            }

            // The localization data is passed as the context already collected for this asset.
            var result = localizationValueCollector.Collect(asset, localizationData, configuration);

            // The copy happens only if the shared query returned a value; otherwise neither
            // character set key is set.
            if (generalAndConsoleAreTheSame && result.HasValueFor(GeneralCurrentLocalizationCharSetKey))
            {
                result[ConsoleLocalizationCharSetKey] = result[GeneralCurrentLocalizationCharSetKey];
            }

            return result;
        }

        /// <summary>
        /// Always writes the destination key, falling back to the default encoding when no
        /// character set code was collected.
        /// </summary>
        private static void DetermineLocalizationEncoding(IMutableAssetData data, string localizationCharSetKey, string destinationAssetDataKey)
        {
            Encoding localizationEncoding = EncodingHelper.Default.Encoding;
            if (data.HasValueFor(localizationCharSetKey))
            {
                string characterSetCode = ((IAssetData)data).GetValueOrDefault<string>(localizationCharSetKey).IfNotNull(s => s.Trim());

                // A cache miss falls through to TranslateCharacterSetToEncoding, which also fills
                // the cache for the next lookup of the same code.
                localizationEncoding = encodingCache[characterSetCode].IfNull(() => TranslateCharacterSetToEncoding(characterSetCode));
            }

            Logger.Log(
                   "[PrinterLocalization] (DetermineLocalizationEncoding) The encoder '{0}' will be used for strings specified as using {1}.",
                   localizationEncoding.EncodingName,
                   destinationAssetDataKey);

            // WebName is stored rather than the Encoding object;
            // PrinterLocalizationVariableConverter builds an EncodingHelper from this name when
            // decoding, and uses the default helper if it is empty.
            data[destinationAssetDataKey] = localizationEncoding.WebName;
        }

        /// <summary>
        /// Returns null for a missing index and for zero or negative values, so only positive
        /// indices lead to character set queries.
        /// </summary>
        private static int? GetLocalizationIndex(IAssetData data, string localizationKey)
        {
            int? result =
                !data.HasValueFor(localizationKey)
                ? default(int?)
                : (int)data[localizationKey];

            return result.HasValue && result.Value > 0 ? result : default(int?);
        }

        /// <summary>
        /// Numeric codes go through the map, and any other text is passed straight to
        /// Encoding.GetEncoding as an encoding name. For "2009" the map gives "ISO-8859-1". An
        /// unmapped number, or a name GetEncoding rejects with an ArgumentException, is logged and
        /// leaves the default encoding.
        /// </summary>
        private static Encoding TranslateCharacterSetToEncoding(string characterSetCode)
        {
            Encoding result = EncodingHelper.Default.Encoding;
            try
            {
                int ianaCharacterSetCode;
                if (Int32.TryParse(characterSetCode, out ianaCharacterSetCode))
                {
                    string mappedCharacterEncodingName;
                    if (CharacterSetCodeToEncodingNameMap.TryGetValue(ianaCharacterSetCode, out mappedCharacterEncodingName))
                    {
                        result = Encoding.GetEncoding(mappedCharacterEncodingName);
                    }
                    else
                    {
                        // Unmapped numeric codes are logged, not thrown, and the default encoding
                        // stays as the result.
                        Logger.Log("[PrinterLocalization] (TranslateCharacterSetToEncoding) Unrecognized character set code {0}.", ianaCharacterSetCode);
                    }
                }
                else
                {
                    result = Encoding.GetEncoding(characterSetCode);
                }
                
            }
            catch (ArgumentException argumentException)
            {
                Logger.LogError("[PrinterLocalization] (TranslateCharacterSetToEncoding) Failed to translate character set code '{0}' to an encoding. {1}", characterSetCode, argumentException.Message);
            }
            // The result is cached even when translation failed, so the same code maps to the
            // default encoding later without logging again.
            encodingCache.Add(characterSetCode, result);
            return result;
        }
        #endregion Helpers

        #region XmlDocumentation

        /// <summary>
        /// Gets the XmlDocumentation describing what the <see cref="PrinterLocalization"/> instruction does.
        /// </summary>
        /// <remarks> This documentation is used to generate <see cref="ElteLix.AssetManagement.AssetDataCollectorProfile.Instruction"/> documentation for the <see cref="AssetDataCollectorProfile"/>. </remarks>
        public XElement XmlDocumentation
        {
            get
            {
                const string valueComment = "Gets localization indices from the 'prtGeneralTable' which are used to index in to the 'prtLocalizationTable' to derive the correct character set encodings to use when " +
                                            "decoding string values marked as PrtConsoleDescriptionStringTC or PrtLocalizedDescriptionStringTC format. As defined in RFC 3805.";

                // Nests the documentation of the index values collector under an
                // "SnmpAssetDataCollector" element, next to an empty filter list and the comment
                // text; "Key" comes from GetHashCode, so it differs from one instance to another.
                return
                    "PrinterLocaliztion"
                    .XmlDocumentationElement()
                    .XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Name", Name))
                    .XmlDocumentationAdd(
                        new XElement("Elements")
                        .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(new Filter[0]))
                        .XmlDocumentationAdd(
                            "SnmpAssetDataCollector"
                            .XmlDocumentationElement()
                            .XmlDocumentationAdd(new XElement("Elements")
                            .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(PrinterLocalizationValuesCollector.As<IXmlDocumentation>())))
                        )
                        )
                    .XmlDocumentationAdd(new XElement("Comment", valueComment));
            }
        }
        #endregion
    }
}
