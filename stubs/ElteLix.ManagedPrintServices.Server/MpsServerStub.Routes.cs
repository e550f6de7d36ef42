// Stand-in of the MPS server: the routes of the registration and agents APIs (UriTemplates of
// IAgentRegistrationService/IMetersAndAlertsService) mapped to MpsServerStub's operations.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Server
{
    public sealed partial class MpsServerStub
    {
        private void Listen()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                System.Threading.ThreadPool.QueueUserWorkItem(_ => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            current = context;
            try
            {
                string method = context.Request.HttpMethod;
                string path = context.Request.Url.AbsolutePath.Substring(new Uri(this.ServerUrl).AbsolutePath.Length).Trim('/');
                string Query(string name) => context.Request.QueryString[name];
                Match agents = Regex.Match(path, "^Agents/agents/([^/]+)/(.+)$", RegexOptions.IgnoreCase);
                string agent = agents.Success ? Uri.UnescapeDataString(agents.Groups[1].Value) : null;
                string[] route = agents.Success ? agents.Groups[2].Value.Split('/') : new string[0];
                string Route(int i) => Uri.UnescapeDataString(route[i]);

                if (method == "GET" && path.Equals("AgentRegistration/Ping", StringComparison.OrdinalIgnoreCase))
                    this.Reply(this.Ping());
                else if (method == "POST" && path.Equals("AgentRegistration/Register", StringComparison.OrdinalIgnoreCase))
                    this.Reply(this.Register(Read<AgentRegistrationRequest>()));
                else if (method == "GET" && path.Equals("AgentRegistration/PublicApis", StringComparison.OrdinalIgnoreCase))
                    this.Reply(this.GetPublicApis(Query("agentGuid")));
                else if (method == "GET" && path.StartsWith("Downloads/", StringComparison.OrdinalIgnoreCase))
                    this.Reply(this.Download(path.Substring("Downloads/".Length)));
                else if (method == "GET" && route.Length == 1 && route[0] == "tasks")
                    this.Reply(this.GetTasks(agent));
                else if (method == "GET" && route.Length == 1 && route[0] == "snmpconfigurations")
                    this.Reply(this.GetSnmpConfigurations(agent));
                else if (method == "POST" && route.Length == 1 && route[0] == "snmpconfigurations")
                    this.PostSnmpConfigurations(agent, Read<SnmpV3Configurations>());
                else if (method == "GET" && route.Length == 1 && route[0] == "collectorrules")
                    this.Reply(this.GetCollectorRules(agent, Query("version")));
                else if (method == "POST" && route.Length == 3 && route[0] == "data")
                    this.UploadData(agent, Route(2), Route(1), Query("file"), context.Request.InputStream);
                else if (method == "PUT" && route.Length == 1 && route[0] == "discoveryconfiguration")
                    this.UpdateDiscoveryConfiguration(agent, Read<DiscoveryConfiguration>());
                else if (method == "POST" && route.Length == 1 && route[0] == "operations")
                    this.UpdateOperationStatus(agent, Read<OperationStatusUpdate>());
                else if (method == "POST" && route.Length == 1 && route[0] == "information")
                    this.Reply(this.ReportAgentInformation(agent, Read<AgentInfo>()));
                else if (method == "POST" && route.Length == 2 && route[0] == "devices")
                    this.Reply(this.PostDevices(agent, Route(1), Read<Device[]>()));
                else
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                Log("{0} {1} failed: {2}", context.Request.HttpMethod, context.Request.Url, ex.Message);
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                current = null;
                context.Response.Close();
            }
        }

        /// <summary>
        /// A request body: the data contract's XML, as the agent's web channel writes it.
        /// </summary>
        private static T Read<T>()
        {
            return (T)new DataContractSerializer(typeof(T)).ReadObject(current.Request.InputStream);
        }

        private void Reply<T>(T value) where T : class
        {
            if (value == null || current.Response.StatusCode != (int)HttpStatusCode.OK)
            {
                return;
            }

            if (value is Stream stream)
            {
                using (stream)
                {
                    stream.CopyTo(current.Response.OutputStream);
                }

                return;
            }

            current.Response.ContentType = "application/xml; charset=utf-8";
            var body = new MemoryStream();
            new DataContractSerializer(typeof(T)).WriteObject(body, value);
            current.Response.ContentLength64 = body.Length;
            body.WriteTo(current.Response.OutputStream);
        }
    }
}
