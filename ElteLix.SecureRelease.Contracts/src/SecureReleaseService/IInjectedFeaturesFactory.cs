/*
 * Factory contract through which a provider supplies each injected feature: device, server and job
 * information, event and log tracing, job lifetime and recording, print activity, service lifetime
 * notification, settings, WCF configuration, job operation permission and plugin-manager job
 * operations. Each Create method returns an implementation of the named interface.
 */
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    /// <summary>
    /// This interface should be implemented by each provider and passed into the IBootstrapper.
    /// </summary>
    public interface IInjectedFeaturesFactory
    {
        IDeviceInformationProvider CreateDeviceInformationProvider();
        IEventTracer CreateEventTracer();
        IJobLifetimeProvider CreateJobLifetimeProvider();
        IJobRecorder CreateJobRecorder();
        ILogTracer CreateLogTracer();
        IPrintActivityNotifier CreatePrintActivityNotifier();
        IPrintActivityProvider CreatePrintActivityProvider();
        IServerInformationProvider CreateServerInformationProvider();
        IServiceLifetimeNotifier CreateServiceLifetimeNotifier();
        ISettingsProvider CreateSettingsProvider();
        IWcfConfigurationProvider CreateWcfConfigurationProvider();
        ISecureReleasePluginManagerJobOperations CreatePluginManagerJobOperation();
        IJobOperationAllowed CreateJobOperationAllowedProvider();
        IJobInformationProvider CreateJobInformationProvider();
    }
}
