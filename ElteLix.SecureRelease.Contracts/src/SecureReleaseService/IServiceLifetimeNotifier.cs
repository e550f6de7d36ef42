/*
 * Notified when the service starts, receiving its Autofac container, and when it stops.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using Autofac;

    public interface IServiceLifetimeNotifier
    {
        void NotifyServiceStarting(IContainer container);

        void NotifyServiceStopping();
    }
}
