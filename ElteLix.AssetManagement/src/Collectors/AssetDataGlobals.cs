/*
 * String keys for control values kept alongside asset data. Most start with a dollar sign, which
 * sets them apart from the dotted Asset keys in AssetDataNames.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static class AssetDataGlobals
    {
        public const string     ApplyModelFilters = "$ApplyModelFilters";
        public const string     ApplyPrinterStatusFilter = "$ApplyPrinterStatusFilter";
        /// <summary>
        /// ErrorsEncountered and ProfileName have no dollar prefix, unlike every other key here.
        /// </summary>
        public const string     ErrorsEncountered = "ErrorsEncountered";
        public const string     Discovered = "$Discovered";
        public const string     FilterOnErrorsEncountered = "$FilterOnErrorsEncountered";
        public const string     DisableHostnameLookup = "$DisableHostnameLookup";
        public const string     ProfileName = "ProfileName";
        public const string     SnmpDataReceived = "$SnmpDataReceived";
        public const string     SnmpDataRequested = "$SnmpDataRequested"; 
    }
}
