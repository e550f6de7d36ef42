/*
 * Job-operations contract that also exposes a settable property holding another job-operations
 * instance.
 */
namespace ElteLix.SecureRelease.Contracts
{
    public interface ISecureReleasePluginManagerJobOperationsWrapper : ISecureReleasePluginManagerJobOperations
    {
        ISecureReleasePluginManagerJobOperations PluginManagerJobOperations { get; set; }
    }
}
