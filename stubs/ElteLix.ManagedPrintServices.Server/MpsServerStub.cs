// Stand-in of the MPS server (not the product's server): the registration and agents REST APIs of
// the agent contracts (XML bodies as WCF web hosting writes them) on 127.0.0.1, served by an
// HttpListener, answering from what agents send and what is put into its data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using Tasks = ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;

namespace ElteLix.ManagedPrintServices.Server
{
    /// <summary>
    /// Data folder: <c>CustomerKeys.xml</c> (the customer's keys, made on first start), <c>agents.xml</c>
    /// (registered agents); put in by the operator: <c>tasks.xml</c>, <c>snmpconfigurations.xml</c>
    /// (plain passwords; RSA-encrypted with the customer key when served), <c>collectorrules/&lt;version&gt;.zip</c>,
    /// <c>downloads.xml</c> (AgentDownload[]) and <c>downloads/</c>; written from what agents send:
    /// <c>uploads/&lt;agent&gt;/&lt;kind&gt;/&lt;correlation&gt;/&lt;file&gt;</c>, <c>devices/&lt;agent&gt;-&lt;source&gt;.xml</c>.
    /// Also <c>GET AgentRegistration/Ping</c> (the server test) and <c>GET Downloads/{file}</c> (update download links).
    /// Mono's WCF web stack cannot carry the raw Stream bodies of the agents API, so requests are dispatched here by route.
    /// </summary>
    public sealed partial class MpsServerStub : IMetersAndAlertsService, IAgentRegistrationService, IDisposable
    {
        [ThreadStatic]
        private static HttpListenerContext current;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, AgentRegistrationResponse> agents;

        public MpsServerStub(string serverUrl, string dataFolder, string cloudConnectorUrl)
        {
            this.ServerUrl = serverUrl.TrimEnd('/') + "/";
            this.DataFolder = Path.GetFullPath(dataFolder);
            this.CloudConnectorUrl = cloudConnectorUrl;
            Directory.CreateDirectory(this.DataFolder);
            this.CustomerKeys = File.Exists(this.CustomerKeysFile) ? Load<CustomerKeys>(this.CustomerKeysFile) : CreateCustomerKeys();
            Save(this.CustomerKeys, this.CustomerKeysFile);
            this.agents = (File.Exists(this.AgentsFile) ? Load<AgentRegistrationResponse[]>(this.AgentsFile) : new AgentRegistrationResponse[0]).ToDictionary(a => a.AgentGuid);
        }

        public string ServerUrl { get; }

        public string DataFolder { get; }

        public string CloudConnectorUrl { get; }

        public string CustomerId { get; set; } = "1001";

        public string CustomerName { get; set; } = "Stand-in Customer";

        /// <summary>
        /// The code an agent must present to register.
        /// </summary>
        public string RegistrationCode { get; set; } = "MPS-REGISTER";

        public CustomerKeys CustomerKeys { get; }

        public List<Tuple<string, string, Device[]>> PostedDevices { get; } = new List<Tuple<string, string, Device[]>>();

        public List<Tuple<string, AgentInfo>> AgentReports { get; } = new List<Tuple<string, AgentInfo>>();

        public List<OperationStatusUpdate> OperationUpdates { get; } = new List<OperationStatusUpdate>();

        public List<string> UploadedFiles { get; } = new List<string>();

        public string TasksFile => Path.Combine(this.DataFolder, "tasks.xml");

        public string SnmpConfigurationsFile => Path.Combine(this.DataFolder, "snmpconfigurations.xml");

        public string DownloadsFile => Path.Combine(this.DataFolder, "downloads.xml");

        public string CollectorRulesFolder => Path.Combine(this.DataFolder, "collectorrules");

        private string CustomerKeysFile => Path.Combine(this.DataFolder, "CustomerKeys.xml");

        private string AgentsFile => Path.Combine(this.DataFolder, "agents.xml");

        public void Start()
        {
            this.listener.Prefixes.Add(this.ServerUrl);
            this.listener.Start();
            new Thread(this.Listen) { IsBackground = true, Name = "MPS server" }.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        public static void Save<T>(T value, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var previous = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            using (var stream = File.Create(file))
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, value);
            }

            // HTTP dates hold whole seconds: each version gets a later second than the one before,
            // so an agent's If-Modified-Since sees the change.
            var now = DateTime.UtcNow;
            File.SetLastWriteTimeUtc(file, previous.AddSeconds(1) > now ? previous.AddSeconds(1) : now);
        }

        public static T Load<T>(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public Stream Ping()
        {
            current.Response.ContentType = "text/plain";
            return new MemoryStream(Encoding.UTF8.GetBytes("OK"));
        }

        public AgentRegistrationResponse Register(AgentRegistrationRequest request)
        {
            if (request?.RegistrationCode != this.RegistrationCode
                || (request.SiteKeyHash != null && request.SiteKeyHash != Hash(this.CustomerKeys.SiteKey)))
            {
                Log("Register refused for '{0}'", request?.MachineName);
                return Fail<AgentRegistrationResponse>(HttpStatusCode.Forbidden);
            }

            var agent = new AgentRegistrationResponse
            {
                AgentGuid = Guid.NewGuid().ToString(),
                Password = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                CustomerId = this.CustomerId,
                CustomerName = this.CustomerName,
                Apis = this.PublicApis(),
            };
            agent.Username = "agent-" + agent.AgentGuid;
            lock (this.agents)
            {
                this.agents[agent.AgentGuid] = agent;
                Save(this.agents.Values.ToArray(), this.AgentsFile);
            }

            Log("Registered agent {0} of '{1}' (version {2})", agent.AgentGuid, request.MachineName, request.AgentVersion);
            return agent;
        }

        public Api[] GetPublicApis(string agentGuid)
        {
            lock (this.agents)
            {
                return this.agents.ContainsKey(agentGuid ?? "") ? this.PublicApis() : Fail<Api[]>(HttpStatusCode.NotFound);
            }
        }

        public Tasks.Tasks GetTasks(string agentGuid)
        {
            return this.Authorized(agentGuid) ? this.Serve<Tasks.Tasks>(this.TasksFile) : null;
        }

        public SnmpV3Configurations GetSnmpConfigurations(string agentGuid)
        {
            var configurations = this.Authorized(agentGuid) ? this.Serve<SnmpV3Configurations>(this.SnmpConfigurationsFile) : null;
            this.TransformPasswords(configurations, (rsa, text) => Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true)));
            return configurations;
        }

        public void PostSnmpConfigurations(string agentGuid, SnmpV3Configurations configurations)
        {
            if (this.Authorized(agentGuid))
            {
                this.TransformPasswords(configurations, (rsa, text) => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(text), true)));
                Save(configurations, this.SnmpConfigurationsFile);
                Log("Agent {0} posted {1} SNMPv3 configuration(s)", agentGuid, configurations?.Configurations?.Count() ?? 0);
            }
        }

        public Stream GetCollectorRules(string agentGuid, string version)
        {
            if (!this.Authorized(agentGuid))
            {
                return null;
            }

            Version.TryParse(version ?? "", out Version loaded);
            var newest = (Directory.Exists(this.CollectorRulesFolder) ? Directory.GetFiles(this.CollectorRulesFolder, "*.zip") : new string[0])
                .Select(file => Version.TryParse(Path.GetFileNameWithoutExtension(file), out Version v) ? Tuple.Create(v, file) : null)
                .Where(rules => rules != null && (loaded == null || rules.Item1 > loaded))
                .OrderByDescending(rules => rules.Item1)
                .FirstOrDefault();
            if (newest == null)
            {
                return Fail<Stream>(HttpStatusCode.NotModified);
            }

            var response = current.Response;
            response.Headers["AgentRulesVersion"] = newest.Item1.ToString();
            response.ContentType = "application/zip";
            Log("Agent {0} (rules {1}) gets collector rules {2}", agentGuid, version, newest.Item1);
            return File.OpenRead(newest.Item2);
        }

        public void UploadData(string agentGuid, string correlation, string kind, string file, Stream data)
        {
            if (this.Authorized(agentGuid))
            {
                string path = Path.Combine(this.DataFolder, "uploads", agentGuid, Path.GetFileName(kind), string.IsNullOrEmpty(correlation) ? "none" : Path.GetFileName(correlation), Path.GetFileName(file));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var target = File.Create(path))
                {
                    data.CopyTo(target);
                }

                lock (this.UploadedFiles)
                {
                    this.UploadedFiles.Add(path);
                }

                Log("Agent {0} uploaded {1} '{2}' ({3} bytes)", agentGuid, kind, file, new FileInfo(path).Length);
            }
        }

        /// <summary>
        /// Keeps the agent's discovery settings as the Discovery task's configuration, which the
        /// agent gets with its next task list.
        /// </summary>
        public void UpdateDiscoveryConfiguration(string agentGuid, DiscoveryConfiguration configuration)
        {
            if (this.Authorized(agentGuid))
            {
                lock (this.agents)
                {
                    var tasks = File.Exists(this.TasksFile) ? Load<Tasks.Tasks>(this.TasksFile) : new Tasks.Tasks();
                    tasks.Discovery = tasks.Discovery ?? new Tasks.BaseTask<DiscoveryConfiguration>();
                    tasks.Discovery.Configuration = configuration;
                    Save(tasks, this.TasksFile);
                }

                Log("Agent {0} updated its discovery configuration: {1}", agentGuid, string.Join(", ", configuration?.ScanRanges ?? new string[0]));
            }
        }

        public void UpdateOperationStatus(string agentGuid, OperationStatusUpdate update)
        {
            if (this.Authorized(agentGuid))
            {
                lock (this.OperationUpdates)
                {
                    this.OperationUpdates.Add(update);
                }

                Log("Agent {0} operation {1} ({2}): {3} {4}", agentGuid, update.OperationGuid, update.OperationType, update.Status, update.ProgressMessage);
            }
        }

        public AgentInformationResponse ReportAgentInformation(string agentGuid, AgentInfo agentInformation)
        {
            if (!this.Authorized(agentGuid))
            {
                return null;
            }

            lock (this.AgentReports)
            {
                this.AgentReports.Add(Tuple.Create(agentGuid, agentInformation));
            }

            Log("Agent {0} reports state '{1}', version {2}, rules {3}, host {4}", agentGuid, agentInformation.AgentState, agentInformation.AgentVersion, agentInformation.AgentRulesVersion, agentInformation.NetworkHostName);
            return new AgentInformationResponse
            {
                Downloads = File.Exists(this.DownloadsFile) ? Load<AgentDownload[]>(this.DownloadsFile) : new AgentDownload[0],
            };
        }

        public string[] PostDevices(string agentGuid, string source, Device[] devices)
        {
            if (!this.Authorized(agentGuid))
            {
                return null;
            }

            devices = devices ?? new Device[0];
            lock (this.PostedDevices)
            {
                this.PostedDevices.Add(Tuple.Create(agentGuid, source, devices));
                string file = Path.Combine(this.DataFolder, "devices", agentGuid + "-" + Path.GetFileName(source) + ".xml");
                var all = (File.Exists(file) ? Load<Device[]>(file) : new Device[0]).Concat(devices).ToArray();
                Save(all, file);
            }

            Log("Agent {0} posted {1} device(s) from {2}: {3}", agentGuid, devices.Length, source, string.Join(", ", devices.Select(d => d.IPAddress + " " + d.Make + " " + d.Model)));
            return devices.Where(d => string.IsNullOrEmpty(d.IPAddress)).Select(d => $"Device '{d.Identifier}' has no IP address.").ToArray();
        }

        public Stream Download(string file)
        {
            string path = Path.Combine(this.DataFolder, "downloads", Path.GetFileName(file));
            if (!File.Exists(path))
            {
                return Fail<Stream>(HttpStatusCode.NotFound);
            }

            current.Response.ContentType = "application/octet-stream";
            Log("Download of '{0}'", file);
            return File.OpenRead(path);
        }

        internal static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + string.Format(CultureInfo.InvariantCulture, format, args));
        }

        private Api[] PublicApis()
        {
            return new[] { new Api { Name = "CloudConnector", Endpoint = this.CloudConnectorUrl } };
        }

        /// <summary>
        /// The agents API takes the registration's user and password (HTTP Basic) of the agent named in the URL.
        /// </summary>
        private bool Authorized(string agentGuid)
        {
            string authorization = current.Request.Headers["Authorization"];
            lock (this.agents)
            {
                if (this.agents.TryGetValue(agentGuid ?? "", out var agent)
                    && authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(agent.Username + ":" + agent.Password)))
                {
                    return true;
                }
            }

            Log("Unauthorized call for agent {0}", agentGuid);
            Fail<object>(HttpStatusCode.Unauthorized);
            return false;
        }

        /// <summary>
        /// A file put into the server, with its time as Last-Modified: 304 when the agent's
        /// If-Modified-Since is not older, 404 when there is none.
        /// </summary>
        private T Serve<T>(string file) where T : class
        {
            if (!File.Exists(file))
            {
                return Fail<T>(HttpStatusCode.NotFound);
            }

            var modified = File.GetLastWriteTimeUtc(file);
            modified = new DateTime(modified.Ticks - modified.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            if (DateTime.TryParse(current.Request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime since)
                && modified <= since)
            {
                return Fail<T>(HttpStatusCode.NotModified);
            }

            current.Response.Headers[HttpResponseHeader.LastModified] = modified.ToString("R", CultureInfo.InvariantCulture);
            lock (this.agents)
            {
                return Load<T>(file);
            }
        }

        private void TransformPasswords(SnmpV3Configurations configurations, Func<RSACryptoServiceProvider, string, string> transform)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(this.CustomerKeys.PrivateKey);
                foreach (var configuration in configurations?.Configurations ?? new SnmpV3Configuration[0])
                {
                    configuration.AuthenticationPassword = string.IsNullOrEmpty(configuration.AuthenticationPassword) ? configuration.AuthenticationPassword : transform(rsa, configuration.AuthenticationPassword);
                    configuration.PrivacyPassword = string.IsNullOrEmpty(configuration.PrivacyPassword) ? configuration.PrivacyPassword : transform(rsa, configuration.PrivacyPassword);
                }
            }
        }

        private static T Fail<T>(HttpStatusCode status) where T : class
        {
            current.Response.StatusCode = (int)status;
            return null;
        }

        private static string Hash(string siteKey)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(siteKey)));
            }
        }

        /// <summary>
        /// The customer's keys as the server issues them: a site key and password, and the RSA key
        /// pair the agent signs the cloud connection with and SNMPv3 passwords are encrypted with.
        /// </summary>
        private static CustomerKeys CreateCustomerKeys()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                return new CustomerKeys
                {
                    SiteKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                    SitePassword = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('='),
                    PrivateKey = rsa.ToXmlString(true),
                    PublicKey = rsa.ToXmlString(false),
                };
            }
        }
    }
}
