/*
 * Alert severity codes; value 2 has no name and stays numeric.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    public enum AlertSeverityLevel
    {
        None = 0,
        Other = 1,
        Critical = 3,
        Warning = 4,
        WarningBinaryChangeEvent = 5
    }
}
}
