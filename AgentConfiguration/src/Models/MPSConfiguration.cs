/*
 * Wraps the agent configuration obtained once at construction through
 * AgentConfigurationHelper.GetAgentConfiguration, copies caller-supplied values onto it and
 * persists them with SaveConfiguration. SaveSettings writes communication, agent service and
 * logging values, while SaveInstallSettings writes only server URL, certificate validation and
 * proxy.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Helper;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models
{
    internal sealed class MPSConfiguration
    {
        private IAgentConfiguration configInstance;

        public MPSConfiguration()
        {
            // Resolved through the delegate, so whatever it returns at construction is the
            // instance every later save on this object writes to.
            configInstance = AgentConfigurationHelper.GetAgentConfiguration();
        }

        /// <summary>
        /// Saves communication settings and agent specific settings.
        /// </summary>
        public void SaveSettings(string serverPath, bool enforceCertValidation, ProxySetting proxySetting, bool dumpDeviceData, 
            bool enableFileLogging, bool enableTraceLogging, bool includeLogVerbose, int maxLogSize, ServiceUpdateType updateType) 
        {
            configInstance.Communication.ServerUrl = serverPath;
            configInstance.Communication.EnforceCertificateValidation = enforceCertValidation;
            configInstance.Communication.Proxy.UpdateSetting(proxySetting);

            configInstance.AgentService.DumpCollectedData = dumpDeviceData;
            configInstance.AgentService.UpdateType = updateType;

            configInstance.Logging.UseFileLog = enableFileLogging;
            configInstance.Logging.UseTraceLog = enableTraceLogging;
            configInstance.Logging.IncludeVerbose = includeLogVerbose;
            configInstance.Logging.MaxLogFileSizeInMb = maxLogSize;

            // Saved once, after all fields above are assigned.
            configInstance.SaveConfiguration();
        }

        /// <summary>
        /// Install-time subset: agent service and logging settings are left as they are.
        /// </summary>
        public void SaveInstallSettings(string serverPath, ProxySetting proxySetting, bool enforceCertificateValidation) {
            configInstance.Communication.ServerUrl = serverPath;
            configInstance.Communication.EnforceCertificateValidation = enforceCertificateValidation;
            configInstance.Communication.Proxy.UpdateSetting(proxySetting);
            configInstance.SaveConfiguration(); 
        }

        public IAgentConfiguration ConfigInstance
        {
            get { return configInstance; }
        }
    }
}
