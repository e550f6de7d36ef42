/*
 * Named alert groups as integer codes. The numbering has gaps at 2 and from 19 to 29, so a raw
 * number in a gap converts to an unnamed value whose ToString is just the digits.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    public enum AlertGroup
    {
        None = 0,
        Other = 1,
        HostResourcesMIBStorageTable = 3,
        HostResourcesMIBDeviceTable = 4,
        GeneralPrinter = 5,
        Cover = 6,
        Localization = 7,
        Input = 8,
        Output = 9,
        Marker = 10,
        MarkerSupplies = 11,
        MarkerColorant = 12,
        MediaPath = 13,
        Channel = 14,
        Interpreter = 15,
        ConsoleDisplayBuffer = 16,
        ConsoleLights = 17,
        Alert = 18,
        FinDevice = 30,
        FinSupply = 31,
        FinSupplyMediaInput = 32,
        FinAttribute = 33
    }
}
}
