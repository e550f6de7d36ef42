/*
 * Exposes a reassignable delegate that supplies the agent configuration, by default returning
 * AgentConfiguration.Instance.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Helper
{
    public static class AgentConfigurationHelper
    {
        public static Func<IAgentConfiguration> GetAgentConfiguration = () => { return AgentConfiguration.Instance; };
               
    }
}
