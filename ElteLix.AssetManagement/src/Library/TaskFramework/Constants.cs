/*
 * Shared constants: an XML contracts namespace and a millisecond-precision timestamp format for
 * log output.
 */
namespace ElteLix.AssetManagement.Library.TaskFramework
{
    public static class Constants
    {
        public const string ContractsNamespace = "http://schemas.evritro.example/ElteLix/TaskFramework";
        public const string DateTimeLogFormat = "yyyy-MM-ddTHH:mm:ss.fff";
    }
}
