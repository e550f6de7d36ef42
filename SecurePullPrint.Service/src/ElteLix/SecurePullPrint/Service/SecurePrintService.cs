/*
 * Runs the service's loopback HTTP API and, for IPP secure queues, an IPP printer that saves each
 * received job to its own folder. Start loads settings and stored user data, begins a settings
 * refresh, binds the listener, starts the IPP printer and creates the queue after the refresh.
 * Each request passes OnHttpContext, HandleRequest on the thread pool and Dispatch, which maps
 * method and path to a route; exceptions become status codes. The HTTP handlers and the job
 * releaser share UserData, persisted to Users.json, and jobMetaData, which POST JobMetaData fills
 * and the releaser reads by job id. Stop closes the listener and disposes the IPP server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ElteLix.IppCore;
using ElteLix.IppCore.Server;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Newtonsoft.Json;

namespace ElteLix.SecurePullPrint.Service
{
    public interface ISecurePrintService
    {
        /// <summary>
        /// e.g. http://127.0.0.1:8182/SecurePrintService (no trailing slash).
        /// </summary>
        string LocalServiceBaseUri { get; }
        UserTokenManager UserTokenManager { get; }
        NotificationServer NotificationServer { get; }
        Identity Identity { get; }
        OfflinePrintSupport OfflinePrintSupport { get; }
        SettingsManager SettingsManager { get; }
    }

    /// <summary>
    /// The Print Agent's report that a local account printed as a domain user.
    /// </summary>
    public class UserAssociation
    {
        /// <summary>
        /// With DomainName, forms the UserData key "domain\name|association" under which this
        /// association is stored.
        /// </summary>
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string ReportedUserName { get; set; }
        public string ReportedDomainName { get; set; }
        /// <summary>
        /// UserFactory.UserFrom treats the association as a domain user unless this is exactly
        /// true, so null counts as a domain user.
        /// </summary>
        public bool? IsLocalUser { get; set; }
    }

    /// <summary>
    /// The secure pull print service: the local HTTP API for the Print Agent (at
    /// LocalServiceBaseUri, port written to SpoolerService.config) and, when the secure queue uses
    /// IPP, the IPP printer the queue prints to. Jobs received are saved under
    /// &lt;SpoolerService&gt;\Jobs and reported through JobReporter.
    /// </summary>
    public class SecurePrintService : ISecurePrintService
    {
        /// <summary>
        /// Tried first by IServices.FindAvailablePort; used as is when no IServices is registered.
        /// </summary>
        public const int DefaultLocalServicePort = 8182;

        /// <summary>
        /// Serialises Start and Stop so the listener and IPP server are created and torn down as
        /// one step.
        /// </summary>
        private readonly object lockObj = new object();
        /// <summary>
        /// Case-insensitive keys, so a job id posted in upper case still matches the lower-case id
        /// taken from an IPP job UUID.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> jobMetaData = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-null exactly while the service runs; Start uses it as its already-started guard.
        /// </summary>
        private HttpListener httpListener;
        private IppServer ippServer;

        /// <summary>
        /// SettingsManager is built first because Identity and OfflinePrintSupport are given it.
        /// </summary>
        public SecurePrintService()
        {
            this.SettingsManager = new SettingsManager();
            this.Identity = new Identity(this.SettingsManager);
            this.UserTokenManager = new UserTokenManager(this);
            this.NotificationServer = new NotificationServer();
            this.OfflinePrintSupport = new OfflinePrintSupport(this.SettingsManager);
            // Registers this instance so UserFactory.UserFrom can reach FindAssociation.
            ServiceLocator.SecurePrintService = this;
        }

        public string LocalServiceBaseUri { get; private set; }
        public UserTokenManager UserTokenManager { get; }
        public NotificationServer NotificationServer { get; }
        public Identity Identity { get; }
        public OfflinePrintSupport OfflinePrintSupport { get; }
        public SettingsManager SettingsManager { get; }

        /// <summary>
        /// The IPP printer of the secure queue while it runs, else null.
        /// </summary>
        public IppServer IppServer => this.ippServer;

        /// <summary>
        /// What the service stores about users: "domain\name|association" (JSON of
        /// UserAssociation), "domain\name|registered" (UTC time) and "domain\name|email".
        /// Kept in &lt;SpoolerService&gt;\Users.json.
        /// </summary>
        internal ConcurrentDictionary<string, string> UserData { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Read once by LoadUserData in Start and rewritten whole by SaveUserData after each change
        /// to UserData.
        /// </summary>
        private static string UserDataFile => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "Users.json");

        public static string JobsFolder => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "Jobs");

        public void Start()
        {
            lock (this.lockObj)
            {
                // A second Start while running returns at once; Stop nulls the listener, so Start
                // can run again afterwards.
                if (this.httpListener != null)
                {
                    return;
                }

                // Cached settings and user data are loaded before the listener opens, so the first
                // request already sees them; only the refresh runs in the background.
                this.SettingsManager.Load();
                this.LoadUserData();
                var refresh = this.SettingsManager.RefreshAsync();

                var port = ServiceLocator.Services?.FindAvailablePort(DefaultLocalServicePort) ?? DefaultLocalServicePort;
                this.LocalServiceBaseUri = $"http://127.0.0.1:{port}/SecurePrintService";
                this.httpListener = new HttpListener();
                this.httpListener.Prefixes.Add(this.LocalServiceBaseUri + "/");
                this.httpListener.Start();
                // Only one context is pending at a time; OnHttpContext queues the next one.
                this.httpListener.BeginGetContext(this.OnHttpContext, this.httpListener);
                // Written after the listener has started, so the stored port is one being listened
                // on.
                ServiceConfigurationHelper.WriteLocalServicePort(port);
                Logger.Log("[SecurePrintService.Start] Listening on {0}", this.LocalServiceBaseUri);

                var printers = ServiceLocator.Printers;
                if (printers?.PrinterPortType == PrinterPortType.Ipp)
                {
                    // StartIppPrinter logs its own failures and leaves ippServer null, so Start
                    // carries on without the IPP printer.
                    this.StartIppPrinter(printers.IppUrl);
                }

                // The queue is created once the settings are known (cloud IPP queues need them).
                refresh.ContinueWith(_ =>
                {
                    try
                    {
                        // The continuation runs whether the refresh succeeded or faulted, and
                        // outside the lock, which Start has left by then.
                        printers?.CreateQueue();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "[SecurePrintService.Start] CreateQueue failed.");
                    }
                });
            }
        }

        public void Stop()
        {
            lock (this.lockObj)
            {
                try
                {
                    // Stopping ends the pending BeginGetContext; its callback then fails in
                    // EndGetContext and returns.
                    this.httpListener?.Stop();
                    this.httpListener?.Close();
                }
                catch (Exception ex)
                {
                    Logger.LogError("[SecurePrintService.Stop] {0}", ex.Message);
                }

                // Cleared even when Stop or Close threw, so a later Start builds a new listener.
                this.httpListener = null;
                this.ippServer?.Dispose();
                this.ippServer = null;
                Logger.Log("[SecurePrintService.Stop] Stopped.");
            }
        }

        /// <summary>
        /// A user logged on: ask the user's session for its UI language and keep it as the
        /// users' locale.
        /// </summary>
        public void OnSessionLogon(int sessionId)
        {
            // Runs on the thread pool so querying the session does not delay whoever reports the
            // logon.
            Task.Run(() =>
            {
                try
                {
                    var locale = ServiceLocator.Users?.QueryUserSessionForLocale(sessionId);
                    Logger.Log("[SecurePrintService.OnSessionLogon] Session {0} locale '{1}'", sessionId, locale);
                    if (!string.IsNullOrEmpty(locale))
                    {
                        ServiceLocator.Registry?.SetCurrentUsersLocale(locale);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[SecurePrintService.OnSessionLogon]");
                }
            });
        }

        internal UserAssociation FindAssociation(string domain, string name)
        {
            // E.g. ("PC1", "Bob") looks up "pc1\bob|association"; null when the user has no
            // association.
            return this.UserData.TryGetValue(UserFactory.KeyOf(domain, name) + "|association", out var json)
                ? JsonConvert.DeserializeObject<UserAssociation>(json)
                : null;
        }

        internal void SaveUserData()
        {
            try
            {
                // Writes a snapshot of UserData as an indented JSON object; a failed write is only
                // logged, so memory can be ahead of the file.
                Directory.CreateDirectory(Path.GetDirectoryName(UserDataFile));
                File.WriteAllText(UserDataFile, JsonConvert.SerializeObject(this.UserData.ToDictionary(x => x.Key, x => x.Value), Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.LogError("[SecurePrintService.SaveUserData] {0}", ex.Message);
            }
        }

        private void LoadUserData()
        {
            try
            {
                if (File.Exists(UserDataFile))
                {
                    // The file is deserialised whole before any entry is copied, so an unreadable
                    // file adds nothing and is only logged; entries overwrite keys already
                    // present.
                    foreach (var x in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(UserDataFile)))
                    {
                        this.UserData[x.Key] = x.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[SecurePrintService.LoadUserData] {0}", ex.Message);
            }
        }

        #region IPP printer

        private void StartIppPrinter(string ippUrl)
        {
            try
            {
                var slash = ippUrl.LastIndexOf('/');
                this.ippServer = new IppServer(ippUrl.Substring(slash + 1), ippUrl.Substring(0, slash + 1), null);
                // The releaser is attached before Start, so every job the server receives goes
                // through it.
                this.ippServer.Printer.JobReleaser = new SecureQueueJobReleaser(this);
                this.ippServer.Start();
                Logger.Log("[SecurePrintService.StartIppPrinter] Secure queue printer at {0}", ippUrl);
            }
            catch (Exception ex)
            {
                // Cleared so the IppServer property reports null and Stop has nothing to dispose.
                this.ippServer = null;
                Logger.LogError(ex, "[SecurePrintService.StartIppPrinter] Cannot host {0}.", ippUrl);
            }
        }

        /// <summary>
        /// Saves a job the secure queue received: the document and its attributes, with the
        /// metadata the Print Agent posted for the same job id (job-uuid).
        /// </summary>
        private sealed class SecureQueueJobReleaser : IJobReleaser
        {
            private readonly SecurePrintService service;

            public SecureQueueJobReleaser(SecurePrintService service)
            {
                this.service = service;
            }

            public void ReleaseJob(IppJobObject job)
            {
                // Takes the text after the last colon of the job UUID, e.g. "urn:uuid:<guid>"
                // yields the GUID; anything that does not parse as a GUID is replaced by a new
                // one, so the folder name is a GUID.
                var jobId = job.JobUuid?.ToString().Split(':').LastOrDefault();
                if (!Guid.TryParse(jobId, out _))
                {
                    jobId = Guid.NewGuid().ToString();
                }

                // Metadata already on the job wins; otherwise the metadata posted for the same id
                // is attached, so metadata posted after the job arrives is not picked up.
                if (string.IsNullOrEmpty(job.JobMetaData) && this.service.jobMetaData.TryGetValue(jobId, out var metaData))
                {
                    job.JobMetaData = metaData;
                }

                // One folder per job id; a repeated id overwrites job.dat and job.json in the same
                // folder.
                var folder = Path.Combine(JobsFolder, jobId);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "job.dat"), job.JobInfo.JobDataStorage.GetBytes());
                File.WriteAllText(Path.Combine(folder, "job.json"), JsonConvert.SerializeObject(new
                {
                    JobId = jobId,
                    job.JobName,
                    User = job.JobOriginatingUserName,
                    job.JobInfo.DocumentFormat,
                    job.JobMetaData,
                }, Formatting.Indented));
                job.Tag = folder;

                Logger.Log("[SecureQueueJobReleaser.ReleaseJob] Job '{0}' of '{1}' saved to {2}", job.JobName, job.JobOriginatingUserName, folder);
                // Called only after both files are written and the folder is on the job's Tag.
                JobReporter.Report(this.service);
            }
        }

        #endregion

        #region HTTP API

        private void OnHttpContext(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                // The next wait is queued before this request is handled, so new requests are
                // accepted while this one runs.
                context = listener.EndGetContext(result);
                listener.BeginGetContext(this.OnHttpContext, listener);
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }

            // Handling moves to the thread pool so a slow request does not hold up the listener
            // callback.
            Task.Run(() => this.HandleRequest(context));
        }

        private void HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                // E.g. /SecurePrintService/Users/PC1/bob/OpenIdLoginEmail yields Users, PC1, bob,
                // OpenIdLoginEmail; the base is stripped ignoring case and each segment is
                // unescaped after splitting, so %2F inside a name stays in one segment.
                var basePath = new Uri(this.LocalServiceBaseUri).AbsolutePath.TrimEnd('/') + "/";
                var path = request.Url.AbsolutePath;
                var segments = (path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? path.Substring(basePath.Length) : path)
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString)
                    .ToArray();

                string body;
                // The whole body is read before dispatch, also for GET requests.
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                Logger.LogVerbose("[SecurePrintService.HandleRequest] {0} {1}", request.HttpMethod, path);
                var answer = this.Dispatch(request.HttpMethod, segments, request.QueryString["refresh"], body);

                var bytes = Encoding.UTF8.GetBytes(answer ?? "");
                // Every route that succeeds answers 200 with JSON; routes that only store data
                // answer an empty body.
                response.StatusCode = 200;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Logger.LogError("[SecurePrintService.HandleRequest] {0} {1}: {2}", request.HttpMethod, request.Url, ex.Message);
                // An unknown route (KeyNotFoundException) gives 404, argument and JSON errors give
                // 400, anything else gives 500.
                response.StatusCode = ex is KeyNotFoundException ? 404 : ex is ArgumentException || ex is JsonException ? 400 : 500;
            }
            finally
            {
                // Close sends the response; errors from a client that has gone away are ignored.
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Answers one call of the Print Agent's SecurePrintServiceClient; returns the JSON body.
        /// </summary>
        internal string Dispatch(string method, string[] segments, string refresh, string body)
        {
            var route = method.ToUpperInvariant() + " " + string.Join("/", segments.Select((s, i) => i == 0 || s == "OpenIdLoginEmail" || s == "DataProtectionSettings" ? s : "*"));
            switch (route)
            {
                case "POST JobMetaData/*":
                    // A repeat post for the same id replaces the earlier metadata.
                    this.jobMetaData[segments[1]] = body;
                    Logger.Log("[SecurePrintService] JobMetaData stored for job {0}", segments[1]);
                    return "";

                case "POST AssociateUser":
                    // A body of "null" deserialises to null and gives 400; an empty DomainName
                    // still yields a key such as "\bob".
                    var association = JsonConvert.DeserializeObject<UserAssociation>(body) ?? throw new ArgumentException("no association");
                    if (string.IsNullOrEmpty(association.UserName)) throw new ArgumentException("UserName is required.");
                    // Stored under the local account's key, where FindAssociation and
                    // UserFactory.UserFrom read it back.
                    this.UserData[UserFactory.KeyOf(association.DomainName, association.UserName) + "|association"] = JsonConvert.SerializeObject(association);
                    this.SaveUserData();
                    return "";

                case "GET Users/*/*/OpenIdLoginEmail":
                    return JsonConvert.SerializeObject(this.GetLoginEmail(segments[1], segments[2]));

                case "POST GetUserPolicyInformation":
                    // The body is a JSON string that holds the XML request, not raw XML.
                    return JsonConvert.SerializeObject(this.GetUserPolicyInformation(JsonConvert.DeserializeObject<string>(body)));

                case "POST RegisterUser/*/*":
                    return JsonConvert.SerializeObject(this.RegisterUser(segments[1], segments[2]));

                case "GET Users/*/*/DataProtectionSettings":
                    // Answers JSON null when the user has no region or the code is not among
                    // DataPrivacyRegions.
                    return JsonConvert.SerializeObject(this.GetRegion(this.GetUserRegionCode(segments[1], segments[2]))?.DataProtection);

                case "GET DataPrivacyRegions":
                    if (string.Equals(refresh, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        // With ?refresh=true the request blocks until the settings refresh ends
                        // before answering.
                        this.SettingsManager.RefreshAsync().Wait();
                    }
                    var settings = this.SettingsManager.Settings;
                    return JsonConvert.SerializeObject(new
                    {
                        Regions = settings?.DataPrivacyRegions ?? new Evritro.Mps.SecurePullPrint.DataPrivacyRegion[0],
                        settings?.DeploymentDefaultRegion,
                    });

                default:
                    throw new KeyNotFoundException("No such operation: " + route);
            }
        }

        /// <summary>
        /// The user's login e-mail; for a local account associated with a domain user, that user's.
        /// </summary>
        private string GetLoginEmail(string domain, string name)
        {
            // The association is used only when the user has no login e-mail of its own.
            var association = this.FindAssociation(domain, name);
            return this.UserTokenManager.GetLoginEmail(domain, name)
                ?? (association == null ? null : this.UserTokenManager.GetLoginEmail(association.ReportedDomainName, association.ReportedUserName));
        }

        /// <summary>
        /// Records that the user needs to sign in, shows the sign-in app in the user's session
        /// where there is one, and answers the authentication type users sign in with.
        /// </summary>
        private string RegisterUser(string domain, string name)
        {
            // Stored as a round-trip UTC timestamp; GetUserPolicyInformation only checks that the
            // key exists.
            this.UserData[UserFactory.KeyOf(domain, name) + "|registered"] = DateTime.UtcNow.ToString("o");
            this.SaveUserData();

            try
            {
                // Only an IUsers that also supports the sign-in app can start it; a negative
                // session id means no session, and nothing is started.
                if (ServiceLocator.Users is global::SecurePullPrint.Service.IUsersElectronSupport electron)
                {
                    var sessionId = electron.FindUserSession(name, domain);
                    if (sessionId >= 0)
                    {
                        electron.StartElectronApp(sessionId, "SetupGuide", "--register");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[SecurePrintService.RegisterUser] Cannot start the sign-in app for {0}\\{1}: {2}", domain, name, ex.Message);
            }

            // Device when the settings or their release settings are missing.
            return (this.SettingsManager.Settings?.SecureReleaseSettings?.AuthenticationProvider ?? AuthenticationProvider.Device).ToString();
        }

        private string GetUserRegionCode(string domain, string name)
        {
            var userRegions = this.SettingsManager.Settings?.UserRegions;
            if (userRegions == null)
            {
                return null;
            }

            var key = UserFactory.KeyOf(domain, name);
            // Each UserRegions key is rebuilt from the parts before its first and after its last
            // backslash and compared lower case, so "CORP\Bob" matches "corp\bob"; a key without a
            // backslash compares as "bob\bob", and no match yields null.
            return userRegions.FirstOrDefault(x => UserFactory.KeyOf(x.Key.Split('\\').First(), x.Key.Split('\\').Last()) == key).Value;
        }

        private Evritro.Mps.SecurePullPrint.DataPrivacyRegion GetRegion(string regionCode)
        {
            // Region codes compare ignoring case; a null code returns null without searching.
            return regionCode == null ? null : this.SettingsManager.Settings?.DataPrivacyRegions?.FirstOrDefault(x => string.Equals(x.RegionCode, regionCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Answers a policy request (XML naming the user in UserName and Domain elements) with
        /// what the service knows of the user.
        /// </summary>
        private string GetUserPolicyInformation(string requestXml)
        {
            var request = XDocument.Parse(requestXml ?? throw new ArgumentException("request is empty"));
            // Matches elements by local name anywhere in the document, ignoring namespaces; the
            // first match wins.
            string Element(string name) => request.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
            var name = Element("UserName") ?? throw new ArgumentException("UserName is required.");
            // A missing Domain element gives an empty domain and so a key such as "\bob".
            var domain = Element("Domain") ?? "";
            var key = UserFactory.KeyOf(domain, name);
            // Falls back to the deployment's default region when the user has no region of its
            // own.
            var regionCode = this.GetUserRegionCode(domain, name) ?? this.SettingsManager.Settings?.DeploymentDefaultRegion;

            // Registered is written as true or false; Email and DataPrivacyRegion become empty
            // elements when null.
            return new XElement("UserPolicyInformation",
                new XElement("UserName", name),
                new XElement("Domain", domain),
                new XElement("Registered", this.UserData.ContainsKey(key + "|registered")),
                new XElement("Email", this.GetLoginEmail(domain, name)),
                new XElement("AuthenticationProvider", (this.SettingsManager.Settings?.SecureReleaseSettings?.AuthenticationProvider ?? AuthenticationProvider.Device).ToString()),
                new XElement("DataPrivacyRegion", regionCode)).ToString();
        }

        #endregion
    }
}
