/*
 * Shared string keys for the activity time, requesting server and usage count properties.
 */
namespace ElteLix.SecureRelease.Library
{
    public static class PropertyNames
    {
        public const string ActivityTime = "ActivityTime";
        public const string RequestingServer = "RequestingServer";
        public const string UsageCount = "UsageCount";
    }
}
