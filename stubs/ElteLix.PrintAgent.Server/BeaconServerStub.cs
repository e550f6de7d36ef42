// Stand-in of the Print Agent's cloud server (not the product's server): answers the IBeaconService
// REST calls on 127.0.0.1 from what it is sent and keeps everything in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.WebHostSlim;

namespace ElteLix.PrintAgent.Server
{
    /// <summary>
    /// Agent routes are the [WebInvoke] templates of IBeaconService; calls other than the
    /// "Anonymous" ones must carry the agent's HMAC Authorization header (EVRITRO / EVRITRO-SHA256
    /// over method, path, Date, Content-Type and Content-HMAC) signed with the customer's consumer
    /// secret. Admin routes under "admin/" create customers and put settings, SNMPv3
    /// configurations, actions and update packages in.
    /// </summary>
    public sealed class BeaconServerStub : IDisposable
    {
        public sealed class Customer
        {
            public string Id, Name, ConsumerKey, ConsumerSecret;
            public string SettingsJson, SnmpConfigurationsJson, ActionName;
            public DateTime SettingsModified = DateTime.MinValue;
            public readonly ConcurrentDictionary<string, string> Agents = new ConcurrentDictionary<string, string>();
            public readonly ConcurrentQueue<string> Jobs = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<KeyValuePair<string, byte[]>> Logs = new ConcurrentQueue<KeyValuePair<string, byte[]>>();
            public readonly ConcurrentQueue<KeyValuePair<string, byte[]>> UserImports = new ConcurrentQueue<KeyValuePair<string, byte[]>>();
            public string ActiveDirectorySettingsJson;
            public readonly List<string> Downloads = new List<string>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<KeyValuePair<MethodInfo, WebInvokeAttribute>> operations;
        private readonly ConcurrentDictionary<string, byte[]> packages = new ConcurrentDictionary<string, byte[]>();
        private Thread thread;

        public BeaconServerStub(string baseUrl)
        {
            BaseUri = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            listener.Prefixes.Add(BaseUri.AbsoluteUri);
            operations = typeof(IBeaconService).GetMethods()
                .Select(m => new KeyValuePair<MethodInfo, WebInvokeAttribute>(m, m.GetCustomAttribute<WebInvokeAttribute>()))
                .Where(p => p.Value != null).ToList();
        }

        public Uri BaseUri { get; }

        public ConcurrentDictionary<string, Customer> Customers { get; } = new ConcurrentDictionary<string, Customer>();

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "BeaconServerStub" };
            thread.Start();
        }

        /// <summary>
        /// Stops answering (the agent sees the server down) until Start is called again.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// A new customer with fresh consumer credentials; its InstallConfig.ini text registers an agent.
        /// </summary>
        public Customer CreateCustomer(string name)
        {
            var customer = new Customer
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Name = name,
                ConsumerKey = Guid.NewGuid().ToString("N"),
                ConsumerSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray())
            };
            Customers[customer.Id] = customer;
            return customer;
        }

        public string InstallConfig(Customer customer)
        {
            return "ServerUrl=" + BaseUri.AbsoluteUri + "\r\nCustomerId=" + customer.Id + "\r\nCustomerDisplayName=" + customer.Name +
                   "\r\nConsumerCredentialsKey=" + customer.ConsumerKey + "\r\nConsumerCredentialsSecret=" + customer.ConsumerSecret + "\r\n";
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                var path = context.Request.Url.AbsolutePath.Substring(BaseUri.AbsolutePath.Length).Trim('/');
                var result = path.StartsWith("admin/", StringComparison.OrdinalIgnoreCase)
                    ? Admin(context.Request, path.Substring(6), body, response)
                    : Agent(context.Request, body, response);
                var bytes = result as byte[] ?? (result == null ? new byte[0] : Encoding.UTF8.GetBytes((string)result));
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (HttpStatusException e)
            {
                response.StatusCode = (int)e.Status;
                var bytes = Encoding.UTF8.GetBytes(e.Message);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(e.ToString());
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private object Admin(HttpListenerRequest request, string path, byte[] body, HttpListenerResponse response)
        {
            var segments = path.Split('/');
            if (request.HttpMethod == "POST" && path == "customers")
            {
                return InstallConfig(CreateCustomer(request.QueryString["name"] ?? "Customer"));
            }
            if (request.HttpMethod == "PUT" && path.StartsWith("packages/"))
            {
                packages[segments[1]] = body;
                return BaseUri.AbsoluteUri + "admin/" + path;
            }
            if (request.HttpMethod == "GET" && path.StartsWith("packages/"))
            {
                return packages.TryGetValue(segments[1], out var package) ? package : throw new HttpStatusException(HttpStatusCode.NotFound, "no package");
            }
            if (segments.Length == 3 && segments[0] == "customers" && Customers.TryGetValue(segments[1], out var customer))
            {
                var text = Encoding.UTF8.GetString(body);
                switch (request.HttpMethod + " " + segments[2])
                {
                    case "PUT settings":
                        customer.SettingsJson = text;
                        customer.SettingsModified = DateTime.UtcNow;
                        return null;
                    case "PUT snmpconfigurations":
                        customer.SnmpConfigurationsJson = text;
                        return null;
                    case "PUT action":
                        customer.ActionName = text;
                        return null;
                    case "PUT downloads":
                        lock (customer.Downloads) customer.Downloads.Add(text);
                        return null;
                }
            }
            throw new HttpStatusException(HttpStatusCode.NotFound, "unknown admin call " + path);
        }

        private object Agent(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            var operation = operations.Select(o => new { o.Key, o.Value, Match = o.Value.Method == request.HttpMethod ? new UriTemplateSlim(o.Value.UriTemplate).Match(BaseUri, request.Url) : null })
                .Where(o => o.Match != null).OrderBy(o => o.Match.BoundVariables.Count).FirstOrDefault()
                ?? throw new HttpStatusException(HttpStatusCode.NotFound, "no operation for " + request.HttpMethod + " " + request.Url.AbsolutePath);

            var anonymous = operation.Key.GetCustomAttributes<System.ComponentModel.CategoryAttribute>().Any(c => c.Category == "Anonymous");
            var customerCode = operation.Match.BoundVariables["customerCode"];
            Customer customer = null;
            if (!anonymous)
            {
                customer = Authenticate(request, body);
                if (customerCode != null && customerCode != customer.Id)
                {
                    throw new HttpStatusException(HttpStatusCode.Forbidden, "customer mismatch");
                }
            }
            var agentId = operation.Match.BoundVariables["agentId"];
            var text = Encoding.UTF8.GetString(body);

            switch (operation.Key.Name)
            {
                case nameof(IBeaconService.Ping):
                    return null;
                case nameof(IBeaconService.CheckRegistration):
                    return customer.Agents.ContainsKey(agentId) ? "{}" : throw new HttpStatusException(HttpStatusCode.Unauthorized, "agent not registered");
                case nameof(IBeaconService.ReportAgent):
                    customer.Agents[agentId] = text;
                    response.ContentType = "application/json";
                    return ReportAgentResponse(customer);
                case nameof(IBeaconService.GetSettings):
                    if (customer.SettingsJson == null) throw new HttpStatusException(HttpStatusCode.NotFound, "no settings");
                    if (request.Headers["If-Modified-Since"] is string since && DateTime.TryParse(since, out var sinceTime) && customer.SettingsModified <= sinceTime.ToUniversalTime().AddSeconds(1))
                        throw new HttpStatusException(HttpStatusCode.NotModified, string.Empty);
                    response.ContentType = "application/json";
                    return customer.SettingsJson;
                case nameof(IBeaconService.PutActiveDirectorySettings):
                    customer.ActiveDirectorySettingsJson = text;
                    return null;
                case nameof(IBeaconService.GetAllJobs):
                    response.ContentType = "application/json";
                    return "[" + string.Join(",", customer.Jobs) + "]";
                case nameof(IBeaconService.PostJob):
                    customer.Jobs.Enqueue(text);
                    AddSettingsHeader(customer, response);
                    return null;
                case nameof(IBeaconService.PostJobBatch):
                    foreach (var job in MultipartJobs(request.ContentType, text)) customer.Jobs.Enqueue(job);
                    AddSettingsHeader(customer, response);
                    return null;
                case nameof(IBeaconService.ImportUsers):
                    customer.UserImports.Enqueue(new KeyValuePair<string, byte[]>(operation.Match.BoundVariables["filename"], body));
                    return null;
                case nameof(IBeaconService.StoreLog):
                    customer.Logs.Enqueue(new KeyValuePair<string, byte[]>(operation.Match.BoundVariables["filename"], body));
                    return null;
                case nameof(IBeaconService.GetPublicApis):
                    response.ContentType = "application/json";
                    return "[{\"Endpoint\":\"" + BaseUri.AbsoluteUri + "\",\"Name\":\"PrintAgentCommunication\"}]";
                case nameof(IBeaconService.GetSnmpConfigurations):
                    response.ContentType = "application/json";
                    return customer.SnmpConfigurationsJson ?? "{\"Configurations\":[]}";
            }
            throw new HttpStatusException(HttpStatusCode.NotImplemented, operation.Key.Name);
        }

        private static void AddSettingsHeader(Customer customer, HttpListenerResponse response)
        {
            if (customer.SettingsJson != null)
            {
                response.AddHeader("X-EVRITRO-SETTINGS-LAST-MODIFIED", customer.SettingsModified.ToString("r"));
            }
        }

        private static string ReportAgentResponse(Customer customer)
        {
            var parts = new List<string>();
            lock (customer.Downloads)
            {
                if (customer.Downloads.Count > 0) parts.Add("\"Downloads\":[" + string.Join(",", customer.Downloads) + "]");
                customer.Downloads.Clear();
            }
            var action = Interlocked.Exchange(ref customer.ActionName, null);
            if (action != null) parts.Add("\"Action\":{\"Name\":\"" + action + "\"}");
            return "{" + string.Join(",", parts) + "}";
        }

        /// <summary>
        /// The parts of a multipart/mixed batch: each holds one job request (headers, blank line, JSON).
        /// </summary>
        private static IEnumerable<string> MultipartJobs(string contentType, string text)
        {
            var boundary = "--" + contentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            foreach (var part in text.Split(new[] { boundary }, StringSplitOptions.RemoveEmptyEntries))
            {
                var start = part.IndexOf('{');
                var end = part.LastIndexOf('}');
                if (start >= 0 && end > start) yield return part.Substring(start, end - start + 1);
            }
        }

        private Customer Authenticate(HttpListenerRequest request, byte[] body)
        {
            var authorization = request.Headers["Authorization"] ?? throw new HttpStatusException(HttpStatusCode.Unauthorized, "missing Authorization");
            var scheme = authorization.Split(' ')[0];
            var credentials = authorization.Substring(scheme.Length + 1).Split(':');
            var customer = Customers.Values.FirstOrDefault(c => c.ConsumerKey == credentials[0]) ?? throw new HttpStatusException(HttpStatusCode.Unauthorized, "unknown consumer key");

            var contentHmac = request.Headers["Content-HMAC"];
            if (contentHmac != null)
            {
                var method = contentHmac.Split(' ')[0];
                using (HashAlgorithm hash = method == "SHA256" ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
                {
                    if (Convert.ToBase64String(hash.ComputeHash(body)) != contentHmac.Substring(method.Length + 1))
                        throw new HttpStatusException(HttpStatusCode.Unauthorized, "Content-HMAC mismatch");
                }
                contentHmac = contentHmac.Substring(method.Length + 1);
            }
            var data = string.Join("\n", new[] { request.HttpMethod, request.Url.PathAndQuery, request.Headers["Date"], request.ContentType, contentHmac }.Where(v => !string.IsNullOrEmpty(v)));
            var key = Encoding.UTF8.GetBytes(customer.ConsumerSecret);
            using (KeyedHashAlgorithm hmac = scheme == "EVRITRO-SHA256" ? (KeyedHashAlgorithm)new HMACSHA256(key) : new HMACSHA1(key))
            {
                if (Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))) != credentials[1])
                    throw new HttpStatusException(HttpStatusCode.Unauthorized, "bad signature");
            }
            return customer;
        }

        private sealed class HttpStatusException : Exception
        {
            public HttpStatusException(HttpStatusCode status, string message) : base(message) { Status = status; }
            public HttpStatusCode Status { get; }
        }
    }
}
