/*
 * Device status codes from 0 to 5, with None as the zero default.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    public enum DeviceStatus
    {
        None = 0,
        Unknown = 1,
        Running = 2,
        Warning = 3,
        Testing = 4,
        Down = 5
    }
}
}
