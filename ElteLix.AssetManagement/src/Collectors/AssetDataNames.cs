/*
 * Dotted key names for asset data entries, grouped by prefix. Every group builds on AssetNS, so
 * all keys except the last five start with "Asset.". As consts, the joined strings are fixed at
 * compile time and copied into callers, so changing a prefix means rebuilding every assembly that
 * uses them.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static class AssetDataNames
    {
        /// <summary>
        /// Root segment. For example, Identifier becomes "Asset.Identifier" and Name becomes
        /// "Asset.DisplayName", so a key's text need not match its field name.
        /// </summary>
        public const string     AssetNS = "Asset";
        public const string     Identifier = AssetNS + ".Identifier";
        public const string     ReadTime = AssetNS + ".ReadTime";
        public const string     Name = AssetNS + ".DisplayName";
        public const string     IPAddress = AssetNS + ".IPAddress";
        public const string     Hostname = AssetNS + ".Hostname";
        public const string     MacAddress = AssetNS + ".MacAddress";
        public const string     Make = AssetNS + ".Make";
        public const string     Model = AssetNS + ".Model";
        public const string     SerialNumber = AssetNS + ".SerialNumber";
        public const string     AssetNumber = AssetNS + ".AssetNumber";
        public const string     FirmwareVersion = AssetNS + ".FirmwareVersion";
        public const string     DeviceDescription = AssetNS + ".DeviceDescription";
        public const string     SystemName = AssetNS + ".SystemName";
        public const string     SystemDescription = AssetNS + ".SystemDescription";
        public const string     Location = AssetNS + ".Location";
        public const string     DeviceChecksum = AssetNS + ".DeviceChecksum";
        public const string     ColorSupported = AssetNS + ".ColorSupported";
        public const string     IppUrl = AssetNS + ".IppUrl";

        /// <summary>
        /// The SNMP settings group nests one level deeper: SnmpCommunity becomes
        /// "Asset.SnmpSettings.Community".
        /// </summary>
        public const string     AssetSnmpSettingsNS = AssetNS + ".SnmpSettings";
        public const string     SnmpCommunity = AssetSnmpSettingsNS + ".Community";
        public const string     SnmpPort = AssetSnmpSettingsNS + ".Port";
        public const string     ProtocolConfigurationName = AssetSnmpSettingsNS + ".ProtocolConfigurationName";
    
        /// <summary>
        /// Meter counters share this prefix, for example LifeCountMono is
        /// "Asset.Meters.LifeCountMono", so a prefix test against this value matches every meter
        /// key.
        /// </summary>
        public const string     AssetMetersNS = AssetNS + ".Meters";
        public const string     LifeCount = AssetMetersNS + ".LifeCount";
        public const string     LifeCountMono = AssetMetersNS + ".LifeCountMono";
        public const string     LifeCountColor = AssetMetersNS + ".LifeCountColor";
        public const string     PrintCount = AssetMetersNS + ".PrintCount";
        public const string     PrintCountMono = AssetMetersNS + ".PrintCountMono";
        public const string     PrintCountColor = AssetMetersNS + ".PrintCountColor";
        public const string     CopyCount = AssetMetersNS + ".CopyCount";
        public const string     CopyCountMono = AssetMetersNS + ".CopyCountMono";
        public const string     CopyCountColor = AssetMetersNS + ".CopyCountColor";
        public const string     FaxCount = AssetMetersNS + ".FaxCount";
        public const string     ScanCount = AssetMetersNS + ".ScanCount";
        public const string     DuplexCount = AssetMetersNS + ".DuplexCount";
        public const string     LedgerA3Count = AssetMetersNS + ".LedgerA3Count";
        public const string     LetterA4Count = AssetMetersNS + ".LetterA4Count";
        public const string     LegalCount = AssetMetersNS + ".LegalCount";

        /// <summary>
        /// Supplies is "Asset.Supplies.Supply", one segment below its group.
        /// </summary>
        public const string     AssetSuppliesNS = AssetNS + ".Supplies";
        public const string     Supplies = AssetSuppliesNS + ".Supply";

        /// <summary>
        /// Status keys follow the same rule: PrinterStatus becomes "Asset.Status.PrinterStatus".
        /// </summary>
        public const string     AssetStatusNS = AssetNS + ".Status";
        public const string     PrinterStatus = AssetStatusNS + ".PrinterStatus";
        public const string     ErrorState = AssetStatusNS + ".ErrorState";
        public const string     DeviceStatus = AssetStatusNS + ".DeviceStatus";
        public const string     DisplayText = AssetStatusNS + ".DisplayText";

        /// <summary>
        /// Alerts nest inside status: Alerts is "Asset.Status.Alerts.Alert", so a prefix test on
        /// AssetStatusNS also matches it.
        /// </summary>
        public const string     AssetAlertsNS = AssetStatusNS + ".Alerts";
        public const string     Alerts = AssetAlertsNS + ".Alert";

        /// <summary>
        /// These five keys are bare names with no Asset segment, so prefix tests on AssetNS or any
        /// of its groups do not match them.
        /// </summary>
        public const string     LocalizationGeneralCurrentEncoding = "LocalizationGeneralCurrentEncoding";
        public const string     LocalizationConsoleEncoding = "LocalizationConsoleEncoding";
        public const string     SystemManufacturer = "SystemManufacturer";
        public const string     SysObjectID = "SysObjectID";
        public const string     MemorySizeInKb = "MemorySizeInKb";
    }
}
