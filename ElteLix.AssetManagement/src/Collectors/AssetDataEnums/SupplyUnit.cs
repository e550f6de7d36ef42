/*
 * Units for supply quantities. Codes 5, 6, 9 and 10 have no name, and the largest named code, 19,
 * is Percent.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    public enum SupplyUnit
    {
        None = 0,
        Other = 1,
        Unknown = 2,
        TenThousandthsOfInches = 3,
        Micrometers = 4,
        Impressions = 7,
        Sheets = 8,
        Hours = 11,
        ThousandthsOfOunces = 12,
        TenthsOfGrams = 13,
        HundrethsOfFluidOunces = 14,
        TenthsOfMilliliters = 15,
        Feet = 16,
        Meters = 17,
        Items = 18,
        Percent = 19
    }
}
}
