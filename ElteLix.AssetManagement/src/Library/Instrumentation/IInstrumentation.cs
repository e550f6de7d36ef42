/*
 * Defines a contract for reporting a numeric value under an event-source name with an optional tag
 * and reading back a summary string; CommonEvent supplies shared source names.
 */
namespace ElteLix.AssetManagement.Library.Instrumentation
{
    public static class CommonEvent
    {
        public const string Started = "Started";
        public const string Finished = "Finished";
        public const string BytesSent = "Bytes sent";
        public const string BytesReceived = "Bytes received";
    }

    public interface IInstrumentation
    {
        void Report(string eventSource, long value, object extraTag = null);

        string Summary { get; }
    }
}
