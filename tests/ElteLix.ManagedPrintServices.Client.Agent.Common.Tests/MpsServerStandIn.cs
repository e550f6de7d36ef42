// Test stand-in of the MPS server's agents and registration APIs (REST/XML over WCF web
// hosting) on 127.0.0.1: it registers agents and keeps what it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    /// <summary>
    /// One instance serves every request, which WCF requires when the host is built around an
    /// existing object. ConcurrencyMode.Multiple lets requests run at once, so shared lists are
    /// locked. Exception details are returned in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public sealed class MpsServerStandIn : IMetersAndAlertsService, IAgentRegistrationService, IDisposable
    {
        /// <summary>
        /// One web host per contract, each listening under its own path of ServerUrl.
        /// </summary>
        private readonly WebServiceHost agentsHost;
        private readonly WebServiceHost registrationHost;

        public MpsServerStandIn()
        {
            // Binding to port 0 lets the OS choose a free loopback port, which is read and then
            // released for the web hosts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            this.ServerUrl = $"http://127.0.0.1:{port}/";
            this.agentsHost = Open(typeof(IMetersAndAlertsService), this.ServerUrl + "Agents");
            this.registrationHost = Open(typeof(IAgentRegistrationService), this.ServerUrl + "AgentRegistration");
        }

        public string ServerUrl { get; }

        /// <summary>
        /// Each tuple records agent GUID, source name and devices, in arrival order.
        /// </summary>
        public List<Tuple<string, string, Device[]>> DeviceBatches { get; } = new List<Tuple<string, string, Device[]>>();

        /// <summary>
        /// One entry per PostDevices call, added under the same lock as the batch, so index i
        /// matches batch i. The entry is null when a request has no Authorization header.
        /// </summary>
        public List<string> Authorizations { get; } = new List<string>();

        /// <summary>
        /// Settable so a test can make Register refuse a code.
        /// </summary>
        public string RegistrationCode { get; set; } = "CODE-1";

        /// <summary>
        /// After both hosts close, requests to ServerUrl fail, and the batch poster test relies on
        /// that to produce undelivered devices.
        /// </summary>
        public void Dispose()
        {
            this.agentsHost.Close();
            this.registrationHost.Close();
        }

        public string[] PostDevices(string agentGuid, string source, Device[] devices)
        {
            lock (this.DeviceBatches)
            {
                this.Authorizations.Add(WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization]);
                this.DeviceBatches.Add(Tuple.Create(agentGuid, source, devices));
            }

            // Returns an empty array; with this reply the poster test expects nothing rejected and
            // no errors.
            return new string[0];
        }

        public AgentRegistrationResponse Register(AgentRegistrationRequest request)
        {
            // A wrong code gets HTTP 403 with an empty body.
            if (request.RegistrationCode != this.RegistrationCode)
            {
                // Mono's System.ServiceModel.Web has no WebFaultException: set the status directly.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                return null;
            }

            // Each successful registration gets a fresh GUID, the same fixed credentials the batch
            // poster test uses, and a customer name built from the machine name.
            return new AgentRegistrationResponse
            {
                AgentGuid = Guid.NewGuid().ToString(),
                Username = "agent-user",
                Password = "agent-password",
                CustomerId = "42",
                CustomerName = "Customer of " + request.MachineName,
                Apis = new[] { new Api { Name = "CloudConnector", Endpoint = "ws://127.0.0.1:1/" } },
            };
        }

        /// <summary>
        /// The endpoint ends with the agent GUID, so a caller can check which agent the list was
        /// built for.
        /// </summary>
        public Api[] GetPublicApis(string agentGuid) => new[] { new Api { Name = "CloudConnector", Endpoint = "ws://127.0.0.1:1/" + agentGuid } };

        /// <summary>
        /// Operations the tests do not use throw NotSupportedException.
        /// </summary>
        public Agent.Contracts.Tasks.Tasks GetTasks(string agentGuid) => throw new NotSupportedException();

        public SnmpV3Configurations GetSnmpConfigurations(string agentGuid) => throw new NotSupportedException();

        public void PostSnmpConfigurations(string agentGuid, SnmpV3Configurations configurations) => throw new NotSupportedException();

        public Stream GetCollectorRules(string agentGuid, string version) => throw new NotSupportedException();

        public void UploadData(string agentGuid, string correlation, string kind, string file, Stream data) => throw new NotSupportedException();

        public void UpdateDiscoveryConfiguration(string agentGuid, DiscoveryConfiguration configuration) => throw new NotSupportedException();

        public void UpdateOperationStatus(string agentGuid, OperationStatusUpdate update) => throw new NotSupportedException();

        public AgentInformationResponse ReportAgentInformation(string agentGuid, AgentInfo agentInformation) => throw new NotSupportedException();

        private WebServiceHost Open(Type contract, string address)
        {
            var host = new WebServiceHost(this, new Uri(address));
            // Raises the receive limit from WCF's 64 KB default to 16 MiB (16 × 1024 × 1024 =
            // 16,777,216 bytes). The empty relative address puts the endpoint at the host's base
            // URI.
            host.AddServiceEndpoint(contract, new WebHttpBinding { MaxReceivedMessageSize = 16 * 1024 * 1024 }, "");
            host.Open();
            return host;
        }
    }
}
