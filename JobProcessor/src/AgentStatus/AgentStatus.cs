/*
 * Builds a snapshot of this machine's agent, sends it to the beacon service and acts on the
 * server's reply. GetCurrentAgent gathers machine, configuration, component and status data.
 * ReportAgent sends that snapshot and keeps the reply in a shared static field. Unless the agent
 * is uninstalling or updateNow is false, it then hands the reply to ProcessAgentUpdates. That
 * method first offers the reply to ActionProcessor, which looks the requested action up in
 * ActionFactory by name, and runs UpdatesProcessor on the reply's downloads only when no action
 * ran or the action returned false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Net.NetworkInformation;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Communication;
using ElteLix.AssetManagement.Asset;
using System.Data;
using ElteLix.PrintAgent.Registration;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent.AgentStatus
{
    public static class AgentStatus
    {
        /// <summary>
        /// Last reply from the beacon, written by ReportAgent and read by ProcessAgentUpdates; it
        /// stays null until a report completes, and a later report replaces it even when the new
        /// reply is null.
        /// </summary>
        private static ReportAgentResponse lastReportAgentResponse;

        /// <summary>
        /// Every call builds a fresh Agent; the only value cached across calls is the secure-key
        /// result inside GetComponents.
        /// </summary>
        public static Agent GetCurrentAgent()
        {
            Logger.Log($"[AgentStatus.GetCurrentAgent] Retrieve current Agent");

            Agent agent = new Agent();
            MachineHelper.SetLocalMachineProperties(agent);
            agent.AgentType = LocalConfig.Current.PrintAgentType;
            // Components must be filled before the branch below, because SecurePullPrint depends
            // on the "Keys" component.
            agent.Components = GetComponents().ToArray();

            // Jalvitor agents report their environment and leave SecurePullPrint unset. For every
            // other type, SecurePullPrint is true only when the Keys component exists, settings
            // are loaded and SecurePullPrint.Enabled is true; it is false otherwise, including
            // when Settings or SecurePullPrint is null.
            if (agent.AgentType == PrintAgentType.Jalvitor)
            {
                agent.JalvitorEnvironment = GetJalvitorEnvironment();
            }
            else
            {
                agent.SecurePullPrint = agent.Components.Any(x => x.Name == "Keys") && SettingsManager.Instance.SettingsLoaded ? SettingsManager.Instance.Settings?.SecurePullPrint?.Enabled == true : false;
            }

            var identity = AgentIdentity.Current;
            agent.Customer = identity != null ? identity.Customer : "<unknown>";

            // ReportAgent may later overwrite this with a status passed in by its caller.
            agent.Status = ReadStatusFromRegistry();

            agent.AgentVersion = Convert.ToString(LocalConfig.Current.CurrentVersion);
            agent.DeploymentType = LocalConfig.Current.DeploymentType;

            if (Utilities.MacOS)
            {
                agent.Domain = Utilities.GetMacOsDomainName();
            }
            else
            {
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                agent.Domain = ipGlobalProperties.DomainName;
            }

            // Send the last job time
            agent.SetLastJobTime(LocalConfig.Current.GetLastJobPostedTime());

            // Send the last settings modified time (so that the server knows the current settings was delivered to the agent at a given point in time).
            // This will be useful to update the 'Deployment status' view remotely.
            agent.SetSettingsUpdatedTime(SettingsManager.Instance.SettingsUpdatedTime);

            return agent;
        }

        /// <summary>
        /// Cached result of the secure-key check in GetComponents; once true it stays true for the
        /// life of the process, while false is checked again on each call.
        /// </summary>
        private static bool hasSppSecureKeys = false;

        /// <summary>
        /// Returns true once the beacon call completes, even if processing the reply then fails
        /// without throwOnException; returns false only when gathering or sending fails and
        /// throwOnException is false. Non-null status and customer override the values
        /// GetCurrentAgent read.
        /// </summary>
        public static bool ReportAgent(string status = null, string customer = null, bool throwOnException = false, bool updateNow = true)
        {
            try
            {
                Logger.Log($"[AgentStatus.ReportAgent] Reporting agent uninstalled status...");
                Agent agent = GetCurrentAgent();

                // Pass in the current rules version - some fields are set conditionally based on asset properties and if they have changed, we need the server to update the asset.
                // We HAVE to set the version before the json is serialized (so we don't use the establish version number in ReportAgent).
                // If we're uninstalling, this is the last time we SHOULD be reporting to the beacon, so there's no point in downloading the new rule versions.
                if (status != "Uninstalled")
                {
                    agent.DeviceCollectionRulesVersion = Convert.ToString(AssetDataCollectorProfileFactory.Factory.LoadedProfilesVersion);
                }

                if (status != null) agent.Status = status;
                if (customer != null) agent.Customer = customer;

                // Report to the beacon
                lastReportAgentResponse = Channels.BeaconService.ReportAgent(agent);

                Logger.Log("[AgentStatus.ReportAgent] Successfully reported the agent status - {0}", agent.Status);
                Logger.Log("[AgentStatus.ReportAgent] Components count = {0}", agent.Components.Length);

                // Read and perform outstanding updates (if any)
                if (lastReportAgentResponse != null && !(agent.Status ?? "").StartsWith("Uninstalled", StringComparison.OrdinalIgnoreCase) && updateNow)
                {
                    // Process updates one after another
                    ProcessAgentUpdates(throwOnException);
                }

                return true;
            }
            catch (Exception e)
            {
                // A bare throw rethrows the original exception with its stack trace intact.
                if (throwOnException) throw;

                // Ignore the exception - we don't want to take the PrintAgent down if we can't report it
                Logger.LogWarning("[AgentStatus.ReportAgent] Failed to Report the agent - {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns true when there is no stored reply or it was processed, and false when
        /// processing threw and throwOnException is false.
        /// </summary>
        public static bool ProcessAgentUpdates(bool throwOnException = false)
        {
            // Reads the shared field once, so the whole method works on one reply even if
            // ReportAgent replaces it meanwhile.
            var lastResponse = lastReportAgentResponse;
            if (lastResponse == null)
            {
                return true;
            }

            try
            {
                string actionText = lastResponse.Action == null ? null : $"Action:{lastResponse.Action.Name}";
                // These counts only feed the log line; for example, a reply with two rule
                // downloads and one MacUpdate logs "rules:2 updates:1".
                int rulesCount = lastResponse.Downloads == null ? 0 : lastResponse.Downloads.Count(d => d.Type == AgentDownloadType.DeviceCollectionRules);
                int updateCount = lastResponse.Downloads == null ? 0 : lastResponse.Downloads.Count(d => d.Type == AgentDownloadType.WindowsUpdate || d.Type == AgentDownloadType.MacUpdate || d.Type == AgentDownloadType.JalvitorUpdate);
                Logger.Log("[AgentStatus.ProcessAgentUpdates] Server response - {0} rules:{1} updates:{2}", actionText, rulesCount, updateCount);

                // A true result from the action skips the downloads in this reply.
                // RemoteLogTransferAction.Execute returns false, so downloads in the same reply
                // still run after it.
                if (!ActionProcessor.ProcessAction(lastResponse))
                {
                    UpdatesProcessor.ProcessAgentDownloads(lastResponse);
                }

                return true;
            }
            catch (Exception e)
            {
                if (throwOnException) throw;
                Logger.LogError("[AgentStatus.ProcessAgentUpdates] Failed to process agent updates - {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Precedence is the Disabled desired state first, then the fault flag, then the reboot
        /// check. Fault data is read only for DirectPrint agents; other types keep faulted at 0 and
        /// report only Disabled, RebootRequired or OK.
        /// </summary>
        public static string ReadStatusFromRegistry()
        {
            int faulted = 0;
            string failureMessage = null;

            // Checked first so a disabled agent reports "Disabled" even when it is faulted or
            // awaiting a reboot.
            if (SettingsManager.Instance.SettingsLoaded && SettingsManager.Instance.Settings.DesiredAgentState == DesiredAgentState.Disabled)
            {
                return "Disabled";
            }

            try
            {
                if (LocalConfig.Current.PrintAgentType == PrintAgentType.DirectPrint)
                {
                    LocalConfig.Current.GetFaultStatus(ref faulted, ref failureMessage);
                }
            }
            catch (Exception e)
            {
                // Ignore the exception - we don't want to take the PrintAgent down if we can't report it
                Logger.LogWarning("[AgentStatus.ReadStatusFromRegistry] Failed to read 'Faulted' registry key: {0}", e.Message);
            }

            if (faulted == 0)
            {
                if (MachineRequiresReboot())
                {
                    return "RebootRequired";
                }
                return "OK";
            }

            // Example: faulted 1 with message "Spooler stopped" gives "Requires Attention:Spooler
            // stopped"; a null or empty message gives just "Requires Attention".
            return $"Requires Attention{(string.IsNullOrEmpty(failureMessage) ? "" : ":" + failureMessage)}";
        }

        public static bool MachineRequiresReboot()
        {
            return LocalConfig.Current.MachineRequiresReboot();
        }

        /// <summary>
        /// Returns null in several cases: outside the secure release service process, when the
        /// client assembly is not loaded, when either query returns no reader, or on any exception.
        /// GetCurrentAgent then reports no environment.
        /// </summary>
        private static JalvitorEnvironment GetJalvitorEnvironment()
        {
            try
            {
                if (!Process.GetCurrentProcess().ProcessName.Contains("ElteLix.SecureRelease.SecureReleaseService"))
                {
                    return null;
                }
                
                Logger.Log($"[AgentStatus.GetJalvitorEnvironment] Retrieving Jalvitor Environment info");
                JalvitorEnvironment jalvitorEnvironment = new JalvitorEnvironment();

                // GetAssemblies lists only assemblies already loaded into this AppDomain, so the
                // client is found only if the process has loaded it. The trailing comma makes the
                // simple name match exactly within the full name.
                Assembly jalvitorAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains($"ElteLix.Jalvitor.BaseComClient,"));
                if (jalvitorAssembly == null)
                {
                    Logger.LogError($"[AgentStatus.GetJalvitorEnvironment] Could not load ElteLix.Jalvitor.BaseComClient assembly");
                    return null;
                }

                Type pSComDBClient = jalvitorAssembly.GetType($"ElteLix.Jalvitor.BaseComClient.PSComDBClient");
                // The client is created and called through reflection, so a missing type or method
                // throws and ends in the catch below. The instance is disposed when the block
                // ends.
                using (IDisposable dbClient = Activator.CreateInstance(pSComDBClient, new object[] { "GarnoDor" }) as IDisposable)
                {
                    pSComDBClient.InvokeMember("Connect", BindingFlags.InvokeMethod, null, dbClient, new object[] { });

                    using (IDataReader serverDetail = pSComDBClient.InvokeMember("PrintServerListDetail", BindingFlags.InvokeMethod, null, dbClient, new object[] { }) as IDataReader)
                    {
                        if (serverDetail == null)
                        {
                            Logger.LogError($"[AgentStatus.GetJalvitorEnvironment] IDataReader not returned from Jalvitor PrintServerListDetail call");
                            return null;
                        }

                        // The number of print servers is the row count, found by reading the
                        // reader to its end.
                        int i = 0;
                        while (serverDetail.Read())
                        {
                            ++i;
                        }

                        jalvitorEnvironment.NumberOfPrintServers = i;
                    }

                    using (IDataReader systemGet = pSComDBClient.InvokeMember("SystemGet", BindingFlags.InvokeMethod, null, dbClient, new object[] { }) as IDataReader)
                    {
                        if (systemGet == null)
                        {
                            Logger.LogError($"[AgentStatus.GetJalvitorEnvironment] IDataReader not returned from Jalvitor PrintServerListDetail call");
                            return null;
                        }

                        // Only the first row is used, and the version columns must hold int values
                        // or the casts throw; for example, 9, 2 and 1005 give "9.2.1005".
                        systemGet.Read();

                        var major = (int)systemGet["version_major"];
                        var minor = (int)systemGet["version_minor"];
                        var build = (int)systemGet["build_number"];
                        jalvitorEnvironment.ProductVersion = $"{major}.{minor}.{build}";

                        jalvitorEnvironment.CustomerName = (string)systemGet["license_quick_key"];
                    }
                }

                return jalvitorEnvironment;
            }
            catch (Exception e)
            {
                Logger.LogError("[AgentStatus.GetJalvitorEnvironment] Failed to retrieve Jalvitor environment information: {0}", e.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns components in the fixed order Keys, SitePassword, VdiImage, each with version
        /// "1" and each only when its check passes. The list is empty when none pass.
        /// </summary>
        private static List<Component> GetComponents()
        {
            Logger.Log($"[AgentStatus.GetComponents] hasSppSecureKeys = {hasSppSecureKeys}");
            var result = new List<Component>();

            // Only a false result is checked again, so the key is no longer loaded once a load has
            // succeeded.
            if (!hasSppSecureKeys)
            {
                // Verify 'SPP keys'
                hasSppSecureKeys = new SecurePullPrintIdentity().LoadLocalEncryptedSecureKey();
            }

            if (hasSppSecureKeys)
            {
                result.Add(new Component
                {
                    Name = "Keys",
                    Version = "1",
                });
            }

            Logger.Log($"[AgentStatus.GetComponents] hasSppSecureKeys = {hasSppSecureKeys}");

            // Verify 'SitePassword'
            var hasSitePassword = AgentIdentity.Current?.HasSitePassword == true;
            if (hasSitePassword)
            {
                result.Add(new Component
                {
                    Name = "SitePassword",
                    Version = "1",
                });
            }
            Logger.Log($"[AgentStatus.GetComponents] hasSitePassword = {hasSitePassword}");

            if (LocalConfig.Current.IsVdiImage())
            {
                result.Add(new Component
                {
                    Name = "VdiImage",
                    Version = "1",
                });
                Logger.Log($"[AgentStatus.GetComponents] vdiImage = true");
            }

            return result;
        }
    }

    /// <summary>
    /// Runs at most one server-requested action per reply and tells ProcessAgentUpdates whether to
    /// skip downloads. It returns false when there is no action, when the name is unknown, or when
    /// the action itself returns false.
    /// </summary>
    internal static class ActionProcessor
    {
        /// <summary>
        /// Created once when the class is first used, so the registered action instances are shared
        /// by every reply.
        /// </summary>
        private static ActionFactory actionFactory = new ActionFactory();

        public static bool ProcessAction(ReportAgentResponse reportAgentResponse)
        {
            if (reportAgentResponse == null || reportAgentResponse.Action == null)
            {
                return false;
            }
            string actionName = reportAgentResponse.Action.Name;

            // The lookup is an exact, case-sensitive match on the action's Name. A null name makes
            // Dictionary.TryGetValue throw ArgumentNullException, which reaches the catch in
            // ProcessAgentUpdates.
            IAction action = actionFactory.GetActionByName(actionName);
            if (action == null)
            {
                Logger.LogError("[ActionProcessor] (ProcessAction) Action name '{0}' not supported.", actionName);
                return false;
            }

            Logger.Log("[ActionProcessor] (ProcessAction) Starting action '{0}'...", actionName);
            // Actions receive null here; RemoteLogTransferAction then falls back to a default
            // RemoteLogTransfer settings object.
            var result = action.Execute(null);
            Logger.Log("[ActionProcessor] (ProcessAction) Action '{0}' returned with serviceStopPending:{1}.", actionName, result);
            return result;
        }
    }

    internal class ActionFactory
    {
        /// <summary>
        /// Keyed by each action's Name property.
        /// </summary>
        Dictionary<string, IAction> actions = new Dictionary<string, IAction>();

        public ActionFactory()
        {
            RegisterKnownActions();
        }


        public IAction GetActionByName(string name)
        {
            actions.TryGetValue(name, out var result);
            return result;
        }

        private void RegisterKnownActions()
        {
            Register(new UninstallAction());
            // PrintAgentController.LifetimeEvents is read once, when the factory is built; a null
            // value is replaced inside the action by a new ServiceLifetimeEvents.
            Register(new RemoteLogTransferAction(PrintAgentController.LifetimeEvents));
        }

        private void Register(IAction action)
        {
            // The indexer lets a later action with the same name replace an earlier one, where Add
            // would throw.
            actions[action.Name] = action;
        }
    }
}
