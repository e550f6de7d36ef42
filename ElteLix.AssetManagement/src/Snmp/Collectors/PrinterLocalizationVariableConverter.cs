namespace ElteLix.AssetManagement.Snmp.Collectors
{
    using static ElteLix.AssetManagement.Collectors.AssetDataEnums;
    using ElteLix.AssetManagement.Library;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Snmp;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Library.Resources;
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Represents a class which will understand how to convert textual convention w, such as 
    /// PrtConsoleDescriptionStringTC or PrtLocalizedDescriptionStringTC represented as a Variable
    /// Data into a native string.
    /// </summary>
    public sealed class PrinterLocalizationVariableConverter : AssetDataContextSnmpVariableConverter
    {
        #region Private Members

        private const string ConsoleLocalizationTC = "PrtConsoleDescriptionStringTC";
        private const string GeneralCurrentLocalizationTC = "PrtLocalizedDescriptionStringTC";

        /// <summary>
        /// Only these two textual conventions are accepted by Create; any other name throws
        /// ArgumentException.
        /// </summary>
        private static readonly Dictionary<string, string> localizationAssetDataKeyMap = new Dictionary<string, string>
        {
            { PrinterLocalizationVariableConverter.ConsoleLocalizationTC, "LocalizationConsoleEncoding" },
            { PrinterLocalizationVariableConverter.GeneralCurrentLocalizationTC, "LocalizationGeneralCurrentEncoding" }
        };

        private string assetDataEncodingKey;
        #endregion
        #region Constructors and Public methods

        private PrinterLocalizationVariableConverter(string assetDataEncodingKey)
        {
            this.assetDataEncodingKey = assetDataEncodingKey;
        }

        /// <summary>
        /// Creates an instance of the <see cref="PrinterLocalizationVariableConverter"/> for the specified <paramref name="textualConvention"/>.
        /// </summary>
        /// <param name="textualConvention">The textual convention used to create a new instance of the selected <see cref="PrinterLocalizationVariableConverter"/>.</param>
        /// <returns>A new <see cref="PrinterLocalizationVariableConverter"/> for the specified textual convention.</returns>
        /// <exception cref="ArgumentException">if <paramref name="textualConvention"/> is null (Nothing in visual basic) or empty.</exception>
        public static PrinterLocalizationVariableConverter Create(string textualConvention)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("textualConvention", textualConvention);

            string assetDataKey;
            if (!localizationAssetDataKeyMap.TryGetValue(textualConvention, out assetDataKey))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Strings.ErrorUnrecognizedPrinterLocalizationTC, textualConvention), "textualConvention");
            }

            return new PrinterLocalizationVariableConverter(assetDataKey);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Converts the specified <paramref name="variable"/> to a native string using
        /// data in the specified <paramref name="assetData"/> to determine the encoding used.
        /// </summary>
        /// <param name="variable">The <see cref="Variable"/> to convert.</param>
        /// <param name="assetData">The <see cref="IAssetData"/> which may contain encoding data for the conversion.</param>
        /// <returns>The converted <see cref="Variable"/> or null if the <see cref="Variable"/> could not be converted.</returns>
        public override object Convert(Variable variable, IAssetData assetData)
        {
            if (variable.Data == null)
            {
                return null;
            }

            if (variable.Data.TypeCode != SnmpType.OctetString)
            {
                // Values that are not octet strings are returned as the data's string form,
                // without any decoding.
                return variable.Data.ToString();
            }
            else
            {
                var encodingName = assetData.GetValueOrDefault<string>(assetDataEncodingKey);
                // When the asset data has no encoding name under this converter's key, the default
                // helper decodes the raw bytes.
                var encodingHelper = !string.IsNullOrEmpty(encodingName) ? new EncodingHelper(encodingName) : EncodingHelper.Default;

                // The raw bytes are decoded, not the octet string's own text, so the printer's
                // character set is the one applied.
                return encodingHelper.Decode(((OctetString)variable.Data).GetRaw());
            }
        }

        #endregion
        #region ISnmpVariableConverter Overrides

        /// <summary>
        /// Gets the <see cref="Type"/> of the object returned by converting a variable using this converter.
        /// </summary>
        public override Type Type
        {
            get
            {
                return typeof(string);
            }
        }
        #endregion

        #region Public Type Members

        /// <summary>
        /// Gets the converter which will convert variables represented in prtConsoleDescriptionStringTC
        /// to native strings.
        /// </summary>
        public static PrinterLocalizationVariableConverter ConsoleLocalization
        {
            get
            {
                // Each access builds a new converter rather than reusing a cached one.
                return Create(ConsoleLocalizationTC);
            }
        }

        /// <summary>
        /// Gets the converter which will convert variables represented in prtLocalizedDescriptionStringTC
        /// to native strings.
        /// </summary>
        public static PrinterLocalizationVariableConverter GeneralCurrentLocalization
        {
            get
            {
                return Create(GeneralCurrentLocalizationTC);
            }
        }
        #endregion
    }
}
