/*
 * Printer status codes from 0 to 5, with None as the zero default.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    public enum PrinterStatus
    {
        None = 0,
        Other = 1,
        Unknown = 2,
        Idle = 3,
        Printing = 4,
        Warmup = 5
    }
}
}
