namespace ElteLix.SecurePullPrint.Core
{
    public class PrintQueueInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A queue that prints straight to one device; stored as JSON with the queue.
    /// </summary>
    public class DirectPrinter
    {
        public string QueueName { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// How users authenticate to release their jobs (the SecureRelease setting).
    /// </summary>
    public enum AuthenticationProvider
    {
        Device,
        ActiveDirectory,
        OpenId,
    }
}
