/*
 * Serves the requests that arrive over the JSON-RPC link: Ping answers with the machine name, and
 * ScanDevices turns a scan request into a discovery configuration and hands it to an
 * OnDemandDiscovery run on a pool thread, returning at once. Each scan reads the SNMPv3 settings
 * afresh through the provider and shares the agent-wide cancellation token, so stopping the
 * service cancels every running scan.
 */
using ElteLix.AssetManagement.Library.Eventing;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector
{
    internal class ClientSiteService : IClientSiteService
    {
        private readonly IAgentService _agentService;
        /// <summary>
        /// Invoked once per scan, not at construction, so each scan takes the SNMPv3 settings
        /// current when it starts.
        /// </summary>
        private readonly Func<SnmpV3Configurations> _snmpV3ConfigProvider;
        private readonly CancellationToken _agentCancellationToken;

        public ClientSiteService(IAgentService agentService, Func<SnmpV3Configurations> snmpV3ConfigProvider, CancellationToken cancellationToken)
        {
            _agentCancellationToken = cancellationToken;
            _agentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
            _snmpV3ConfigProvider = snmpV3ConfigProvider ?? throw new ArgumentNullException(nameof(snmpV3ConfigProvider));
        }

        public string Ping(string message)
        {
            Logger.Log("[ClientSiteService.Ping] Message=" + message);
            return "Hello from " + Environment.MachineName;
        }

        public void ScanDevices(DeviceScanRequest deviceScanRequest)
        {
            // A request without ranges starts nothing and logs nothing; an empty array still goes
            // on to a scan.
            if (deviceScanRequest.ScanRanges == null)
            {
                return;
            }
            
            Logger.Log($"[ClientSiteService.ScanDevices] Starting on demand device scanning {deviceScanRequest.OperationId} ...");

            var discoveryConfiguration = BuildDiscoveryConfig(deviceScanRequest);
            // Progress events from the run go to EventManager.Publish, so callers learn the
            // outcome there, not from this method's return.
            var onDemandDiscovery = new OnDemandDiscovery(
                deviceScanRequest.OperationId,
                discoveryConfiguration,
                _agentService,
                EventManager.Publish);
                
            // Start Scan on different thread, so we can immediately return the web-socket result in case the user has multiple devices connected 
            // with a small time window for the request timeout.
            // Update: _agentCancellationToken only triggers when the service is stopped
            // I.e. scan will finish/timeout before agent upgrading
            Task.Run(() => onDemandDiscovery.Run(_agentCancellationToken), _agentCancellationToken);
        }

        private DiscoveryConfiguration BuildDiscoveryConfig(DeviceScanRequest deviceScanRequest)
        {
            // A null result is tolerated: the SNMPv3 list below is then set to null.
            var snmpConfigAccessor = _snmpV3ConfigProvider.Invoke();
            
            var discoveryConfiguration = new DiscoveryConfiguration
            {
                ScanRanges = deviceScanRequest.ScanRanges
            };

            discoveryConfiguration.Settings.ProfileName = "MPSAgent Discovery"; 
            discoveryConfiguration.Settings.Snmp.SnmpV3ConfigurationList = snmpConfigAccessor?.Configurations;

            return discoveryConfiguration;
        }

    }
}
