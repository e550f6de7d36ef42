/*
 * Keeps the customer's settings cached on disk and refreshes them from the cloud API, fetches and
 * caches per-user access tokens, shows job notifications in a user's session, and parks cloud IPP
 * jobs in numbered folders while the cloud is unreachable. CloudApi builds a fresh WebClient for
 * each request, taking its proxy and machine header from ServiceLocator.Registry, and
 * SettingsManager and UserTokenManager send their requests through it. Their shared state is
 * SettingsManager.IsCloudOnline: a settings refresh sets it, a token request sets it on success or
 * on a WebException, and OfflinePrintSupport reads it to decide whether a job is kept offline.
 * Identity reads CustomerId live from the current settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evritro.Mps.SecurePullPrint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// The secure pull print settings of the customer: the cached copy in
    /// &lt;SpoolerService&gt;\Settings.json, refreshed from the cloud API (PublicApis
    /// "GarnoDorSrApi", GET SecurePullPrint/Settings).
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// Taken only in RefreshAsync, where it keeps the cache-file write and the swap of Settings
        /// together so two concurrent refreshes cannot interleave them.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Null until Load runs; Load leaves it non-null, and RefreshAsync replaces it only after
        /// the cache file has been written.
        /// </summary>
        public SppSettings Settings { get; private set; }

        /// <summary>
        /// Whether the last call to the cloud succeeded.
        /// </summary>
        public bool IsCloudOnline { get; internal set; }

        public static string CacheFile => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "Settings.json");

        public void Load()
        {
            try
            {
                // A missing file gives null here, and so does a file holding the JSON literal
                // null; both fall through to the empty default below.
                this.Settings = File.Exists(CacheFile) ? JsonConvert.DeserializeObject<SppSettings>(File.ReadAllText(CacheFile)) : null;
            }
            catch (Exception ex)
            {
                // When reading or parsing fails, Settings keeps whatever value it had before this
                // call.
                Logger.LogError("[SettingsManager.Load] Cannot read {0}: {1}", CacheFile, ex.Message);
            }

            // The fallback has CustomerId null but already-built SecureReleaseSettings and
            // UserRegions objects, so callers can read them without null checks.
            this.Settings = this.Settings ?? new SppSettings();
        }

        /// <summary>
        /// Never throws: every failure is logged and returned as false, with the cloud marked
        /// offline.
        /// </summary>
        public async Task<bool> RefreshAsync()
        {
            try
            {
                // BaseUrl throws when no API address is configured; that exception is caught below
                // like a network error.
                var json = await CloudApi.GetStringAsync("SecurePullPrint/Settings").ConfigureAwait(false);
                // A body of the JSON literal null deserializes to null and is turned into an
                // exception, so it is treated as a failed refresh.
                var settings = JsonConvert.DeserializeObject<SppSettings>(json) ?? throw new InvalidDataException("no settings");
                lock (this.lockObj)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                    // The cloud's raw text is cached, not a re-serialization, and Load later reads
                    // it back as the same SppSettings type.
                    File.WriteAllText(CacheFile, json);
                    this.Settings = settings;
                }
                // Set only after the cache write succeeds; a disk error here also ends in the
                // catch and marks the cloud offline.
                this.IsCloudOnline = true;
                Logger.Log("[SettingsManager.RefreshAsync] Settings refreshed for customer '{0}'.", settings.CustomerId);
                return true;
            }
            catch (Exception ex)
            {
                this.IsCloudOnline = false;
                Logger.LogError("[SettingsManager.RefreshAsync] {0}", ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Calls to the cloud API named by PublicApis "GarnoDorSrApi", through the configured proxy.
    /// </summary>
    internal static class CloudApi
    {
        public static string BaseUrl
        {
            get
            {
                string url = null;
                // If Registry or PublicApis is null, the null-conditional skips the lookup and url
                // stays null, which leads to the throw below.
                ServiceLocator.Registry?.PublicApis?.TryGetValue("GarnoDorSrApi", out url);
                // The trailing slash is required for relative resolution: with a base ending in a
                // segment such as v1 but no slash, combining it with SecurePullPrint/Settings
                // would drop v1.
                return string.IsNullOrEmpty(url) ? throw new InvalidOperationException("No GarnoDorSrApi in PublicApis.") : url.TrimEnd('/') + "/";
            }
        }

        /// <summary>
        /// Returns a new client for each request; the caller disposes it.
        /// </summary>
        private static WebClient CreateClient()
        {
            var registry = ServiceLocator.Registry;
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            // The machine header is sent only when a GUID is configured.
            if (!string.IsNullOrEmpty(registry?.BlueprintMachineGuid))
            {
                client.Headers["X-Machine-Guid"] = registry.BlueprintMachineGuid;
            }
            if (!string.IsNullOrEmpty(registry?.ProxyUrl))
            {
                // The second argument is the proxy's bypass-on-local flag; credentials are
                // attached only when a user name is set.
                client.Proxy = new WebProxy(registry.ProxyUrl, registry.ProxyBypassEnabled)
                {
                    Credentials = string.IsNullOrEmpty(registry.ProxyUsername) ? null : new NetworkCredential(registry.ProxyUsername, registry.ProxyPassword),
                };
            }
            return client;
        }

        public static async Task<string> GetStringAsync(string relativeUrl)
        {
            using (var client = CreateClient())
            {
                // Resolves the relative path against the normalized base address.
                return await client.DownloadStringTaskAsync(new Uri(new Uri(BaseUrl), relativeUrl)).ConfigureAwait(false);
            }
        }

        public static async Task<string> PostJsonAsync(string relativeUrl, object body)
        {
            using (var client = CreateClient())
            {
                // The body is serialized with Json.NET, and the response text is returned
                // unparsed.
                return await client.UploadStringTaskAsync(new Uri(new Uri(BaseUrl), relativeUrl), "POST", JsonConvert.SerializeObject(body)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The cloud access tokens of users, cached until they expire (POST SecurePullPrint/UserToken).
    /// </summary>
    public class UserTokenManager
    {
        private readonly SecurePrintService service;
        /// <summary>
        /// In-memory only, keyed by user.Key; tokens are lost on restart, while e-mails are
        /// persisted through the service's UserData. Two concurrent misses for one user both call
        /// the cloud, and the later write wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, Token> tokens = new ConcurrentDictionary<string, Token>();

        internal UserTokenManager(SecurePrintService service)
        {
            this.service = service;
        }

        private class Token
        {
            public string AccessToken;
            public DateTime ExpiresUtc;
        }

        /// <summary>
        /// The login e-mail the cloud gave with the user's last token, or null.
        /// </summary>
        public string GetLoginEmail(string domain, string name)
        {
            // Looks up the entry GetUserAccessTokenAsync stores under the user key plus "|email";
            // it is found only when UserFactory.KeyOf yields that same key for this domain and
            // name.
            return this.service.UserData.TryGetValue(UserFactory.KeyOf(domain, name) + "|email", out var email) ? email : null;
        }

        /// <summary>
        /// force skips the cache and is also sent to the cloud in the request.
        /// </summary>
        public async Task<string> GetUserAccessTokenAsync(User user, bool force = false)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            // A cached token is reused only while its expiry time is still in the future.
            if (!force && this.tokens.TryGetValue(user.Key, out var cached) && cached.ExpiresUtc > DateTime.UtcNow)
            {
                return cached.AccessToken;
            }

            try
            {
                // The property names of the anonymous object become the JSON field names:
                // CustomerId, UserName, Domain, IsLocal and Force.
                var json = await CloudApi.PostJsonAsync("SecurePullPrint/UserToken", new
                {
                    this.service.Identity.CustomerId,
                    UserName = user.Name,
                    Domain = user.Domain,
                    user.IsLocal,
                    Force = force,
                }).ConfigureAwait(false);
                // Any successful response marks the cloud online, even one that later fails to
                // parse.
                this.service.SettingsManager.IsCloudOnline = true;

                var response = JObject.Parse(json);
                var accessToken = (string)response["AccessToken"] ?? throw new InvalidDataException("No AccessToken returned.");
                // Defaults to 3600 seconds when the response has no ExpiresIn.
                var expiresIn = (int?)response["ExpiresIn"] ?? 3600;
                // Expires 30 seconds early: ExpiresIn 3600 gives a lifetime of 3570 seconds. An
                // ExpiresIn of 30 or less counts as expired at once, so the next call fetches
                // again.
                this.tokens[user.Key] = new Token { AccessToken = accessToken, ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn - 30) };

                var email = (string)response["Email"];
                // An empty or missing e-mail leaves the previously saved one in place.
                if (!string.IsNullOrEmpty(email))
                {
                    this.service.UserData[user.Key + "|email"] = email;
                    this.service.SaveUserData();
                }

                Logger.Log("[UserTokenManager.GetUserAccessTokenAsync] Token issued for '{0}'.", user);
                return accessToken;
            }
            catch (WebException)
            {
                // Only network errors mark the cloud offline; parse errors propagate and leave the
                // flag as it was.
                this.service.SettingsManager.IsCloudOnline = false;
                throw;
            }
        }
    }

    /// <summary>
    /// Tells users about their jobs: shows the notification app in the user's session.
    /// </summary>
    public class NotificationServer
    {
        /// <summary>
        /// Folder name of the app that StartElectronApp resolves beside the install folder.
        /// </summary>
        public const string NotificationApp = "JobManagement";

        public void NotifyJobReadyToRelease(string user, string domain, string jobName)
        {
            this.Notify(user, domain, "JobReadyToRelease", jobName);
        }

        public void NotifyJobUploadFailed(string user, string domain, string jobName)
        {
            this.Notify(user, domain, "JobUploadFailed", jobName);
        }

        private void Notify(string user, string domain, string status, string jobName)
        {
            Logger.Log("[NotificationServer.Notify] {0} for {1}\\{2}: '{3}'", status, domain, user, jobName);

            // Returns quietly when the registered users implementation has no session support.
            var electron = ServiceLocator.Users as global::SecurePullPrint.Service.IUsersElectronSupport;
            if (electron == null)
            {
                Logger.Log("[NotificationServer.Notify] No user session support registered.");
                return;
            }

            var sessionId = electron.FindUserSession(user, domain);
            // Any negative value, whether -1 or a negated Win32 error, means no session can be
            // shown.
            if (sessionId < 0)
            {
                Logger.Log("[NotificationServer.Notify] No session found for {0}\\{1}.", domain, user);
                return;
            }

            // Replaces double quotes so the name cannot close its quoted argument: My "big" doc
            // becomes My 'big' doc. A null name becomes empty.
            var escapedName = (jobName ?? "").Replace("\"", "'");
            electron.StartElectronApp(sessionId, NotificationApp, $"--notify={status} --jobName=\"{escapedName}\"");
        }
    }

    public class Identity
    {
        private readonly SettingsManager settingsManager;

        internal Identity(SettingsManager settingsManager)
        {
            this.settingsManager = settingsManager;
        }

        /// <summary>
        /// Read on every access, so a refresh shows up at once; null while settings lack a
        /// customer.
        /// </summary>
        public string CustomerId => this.settingsManager.Settings?.CustomerId;
    }

    /// <summary>
    /// Keeps cloud IPP jobs while the cloud cannot be reached: the job file goes to
    /// &lt;SpoolerService&gt;\OfflineJobs\&lt;n&gt; with its attributes, for the job sender to send later.
    /// </summary>
    public class OfflinePrintSupport
    {
        /// <summary>
        /// Static, so every instance in the process shares it when picking queue numbers.
        /// </summary>
        private static readonly object lockObj = new object();
        private readonly SettingsManager settingsManager;

        internal OfflinePrintSupport(SettingsManager settingsManager)
        {
            this.settingsManager = settingsManager;
        }

        public static string OfflineJobsFolder => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "OfflineJobs");

        /// <summary>
        /// Returns the offline queue number the job was kept under, or null when the cloud is
        /// online and the job goes on as usual. copyJobFile false moves the file instead of copying.
        /// </summary>
        public long? BackupCloudIppJob(string jobId, string user, string domain, string jobName, string jobFile, string printerName, bool copyJobFile, IDictionary<string, string> attributes)
        {
            // Online means the job is not kept, and the caller goes on as usual.
            if (this.settingsManager.IsCloudOnline)
            {
                return null;
            }

            long queueId;
            string folder;
            lock (lockObj)
            {
                Directory.CreateDirectory(OfflineJobsFolder);
                // Next number is the highest numeric folder name plus one. Non-numeric names count
                // as 0 and an empty folder gives 1, so folders 1, 2, 7 and tmp give 8.
                queueId = Directory.GetDirectories(OfflineJobsFolder)
                    .Select(x => long.TryParse(Path.GetFileName(x), out var n) ? n : 0)
                    .DefaultIfEmpty(0).Max() + 1;
                folder = Path.Combine(OfflineJobsFolder, queueId.ToString());
                // Created inside the lock so a concurrent caller sees the folder and picks the
                // next number.
                Directory.CreateDirectory(folder);
            }

            var target = Path.Combine(folder, "job.dat");
            if (copyJobFile)
            {
                File.Copy(jobFile, target);
            }
            else
            {
                File.Move(jobFile, target);
            }

            File.WriteAllText(Path.Combine(folder, "job.json"), JsonConvert.SerializeObject(new
            {
                JobId = jobId,
                User = user,
                Domain = domain,
                JobName = jobName,
                PrinterName = printerName,
                Attributes = attributes,
            }, Formatting.Indented));

            Logger.Log("[OfflinePrintSupport.BackupCloudIppJob] Job '{0}' of {1}\\{2} kept offline as {3}.", jobId, domain, user, queueId);
            JobReporter.Report(this);
            return queueId;
        }
    }
}
