/*
 * Configures the agent from key/value arguments and then registers it. ConfigAndRegister resolves
 * the server path through a CommunicationService, SaveConfigSetting builds proxy and
 * certificate-validation settings and saves them via MPSConfiguration, the MPS service is
 * restarted, and RegisterAgent runs MPSRegistration's prepare, credential-load and register
 * sequence. Exceptions from the save, restart and register steps become an out message and a false
 * result.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ElteLix.ManagedPrintServices.Client.Agent.Common;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models
{
    /// <summary>
    /// Provide MPS Agent configure and register functionalities 
    /// </summary>
    public static class MPSConfigureAgent
    {
        /// <summary>
        /// Returns true only when registration succeeds; an already registered agent gives false
        /// with a message even though settings were saved and the service restarted.
        /// </summary>
        public static bool ConfigAndRegister(Dictionary<string, string> args, out string errorMsg)
        {
            errorMsg = "";
            bool retval = false;
            var serverUrl = GetArgumentByKey(args, "SERVER_URL");
            using (var commService = new CommunicationService())
            {
                // A missing or empty SERVER_URL yields an empty path, which SaveConfigSetting
                // replaces with the currently saved server URL.
                var serverPath = string.IsNullOrEmpty(serverUrl) ? String.Empty : CommunicationService.GetMPSServerAppFullPath(serverUrl, commService.GetServerAppPath());
                // Only null is rejected here; the empty path from a missing SERVER_URL passes.
                if (serverPath != null)
                {
                    try
                    {
                        //Save configuration to default configuration file.
                        SaveConfigSetting(serverPath, args, commService);

                        // Settings are saved before the restart, and registration runs only after
                        // the restart returns.
                        commService.RestartMPSService();

                        retval = RegisterAgent(out errorMsg);
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        Logger.LogError(ex, "[MPSConfigureAgent](ConfigAndRegister)Has exception");
                    }
                }
                else
                {
                    Logger.Log("[MPSConfigureAgent](ConfigAndRegister)Server url address is invalid");
                    errorMsg = "Invalid server url address";
                }

                return retval;
            }
        }

        private static void SaveConfigSetting(string serverUrl, Dictionary<string, string> args, CommunicationService service)
        {
            if (String.IsNullOrEmpty(serverUrl))
            {
                serverUrl = AgentConfiguration.Instance.Communication.ServerUrl;
            }
            
            // Validation stays on unless VALIDATE_SSL equals "no" ignoring case; a missing key
            // gives "", which keeps it on.
            bool certValidation = (String.Compare(GetArgumentByKey(args, "VALIDATE_SSL"),"no",StringComparison.OrdinalIgnoreCase) != 0);
            var proxyType = GetArgumentByKey(args, "PROXY_TYPE");
            var proxyServer = GetArgumentByKey(args, "PROXY_SERVER");
            var proxyPort = GetArgumentByKey(args, "PROXY_PORT");
            var proxyUsername = GetArgumentByKey(args, "PROXY_USERNAME");
            var proxyPassword = GetArgumentByKey(args, "PROXY_PASSWORD");

            // A proxy counts only when PROXY_TYPE is present and not "None"; authentication is
            // flagged when either username or password is given.
            bool hasProxy = !String.IsNullOrEmpty(proxyType) && !proxyType.Equals("None", StringComparison.OrdinalIgnoreCase);
            bool hasProxyAuthentication = !String.IsNullOrEmpty(proxyUsername) || !String.IsNullOrEmpty(proxyPassword);
            bool isEmptyProxy = false;

            int? intProxyPort = null;

            if (hasProxy)
            {
                // A proxy type with neither server nor port falls back to the service's default
                // proxy for this URL.
                isEmptyProxy = String.IsNullOrEmpty(proxyServer) && String.IsNullOrEmpty(proxyPort);
                
                // A non-numeric port leaves ProxyPort null instead of failing: "8080" gives 8080,
                // "abc" gives null.
                if(!isEmptyProxy && !String.IsNullOrEmpty(proxyPort) && int.TryParse(proxyPort, out int proxyP))
                {
                    intProxyPort = proxyP;
                }
            }

            ProxySetting modProxySetting = !isEmptyProxy ?
                       new ProxySetting()
                       {
                           HasProxy = hasProxy,
                           ProxyServer = proxyServer,
                           ProxyPort = intProxyPort,
                           HasProxyAuthentication = hasProxyAuthentication,
                           ProxyUsername = proxyUsername,
                           ProxyPassword = proxyPassword
                       } :
                       service.GetDefaultProxySetting(serverUrl);

            var config = new MPSConfiguration();
            config.SaveInstallSettings(serverUrl, modProxySetting, certValidation);
        }

        /// <summary>
        /// Registers only an unregistered agent; any exception becomes a translated message and
        /// false.
        /// </summary>
        private static bool RegisterAgent(out string errorMsg)
        {
            bool retval = false;
            errorMsg = "";
            var agent = new MPSRegistration();

            try
            {
                agent.PrepareForRegistration();
                if (!agent.IsRegistered)
                {
                    //Try Registering using hard-coded setup credentials file
                    agent.TryLoadInitialSetupCredentials();                    

                    agent.Register();

                    Logger.Log(string.Format("[MPSConfigureAgent.RegisterAgent] IsRegistered:{0}", agent.IsRegistered));
                    retval = agent.IsRegistered;
                }
                else
                {
                    errorMsg = "Agent is already registered";
                }           
            }
            catch (Exception e)
            { 
                errorMsg = CommunicationService.TranslateExceptionMessage(e);
            }
            return retval;
        }

        /// <summary>
        /// Keys are upper-cased before lookup, so stored keys must be upper-case unless the
        /// dictionary ignores case; missing keys give "".
        /// </summary>
        private static string GetArgumentByKey(Dictionary<string, string> args, string key)
        {
            if (!args.TryGetValue(key.ToUpper(), out string value))
            {
                value = "";
            }
            return value;
        }
    }
}
