/*
 * Runs SecurePrintService end to end inside a TestHost. The host supplies a fake cloud through its
 * Cloud delegate, which gets each request's path and body, records the command lines of started
 * processes in Started, and exposes a data folder, an IPP address and the logged-on user's locale.
 * The tests cover the local HTTP API, IPP job intake, cloud user tokens with offline job backup,
 * and user notifications. Each test starts the service inside try and stops it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ElteLix.IppCore.Client;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SecurePullPrint.Service.Tests
{
    public class SecurePrintServiceTests
    {
        /// <summary>
        /// Cloud settings shared by the tests: two regions with EU as the default, and CORP\bob
        /// assigned to US, whose data protection does not protect user names.
        /// </summary>
        private const string SettingsJson = @"{
  ""CustomerId"": ""cust-42"",
  ""SecureReleaseSettings"": { ""AuthenticationProvider"": ""ActiveDirectory"" },
  ""DataPrivacyRegions"": [
    { ""RegionCode"": ""EU"", ""DisplayName"": ""Europe"", ""IsDefault"": true, ""DataProtection"": { ""ProtectUserName"": 1 } },
    { ""RegionCode"": ""US"", ""DisplayName"": ""America"", ""DataProtection"": { ""ProtectUserName"": 0 } } ],
  ""DeploymentDefaultRegion"": ""EU"",
  ""UserRegions"": { ""CORP\\bob"": ""US"" } }";

        /// <summary>
        /// Sends one request to the local service; GET downloads the answer, and any other method
        /// uploads the body, or an empty one, as JSON.
        /// </summary>
        private static string Call(string method, string url, string body = null)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8, Proxy = null })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, body ?? "");
            }
        }

        [Fact]
        public void HttpApi_AnswersThePrintAgentCallsFromWhatItStoredAndTheSettings()
        {
            using (var host = new TestHost())
            {
                // The cloud answers only the settings path; every other call fails with a
                // WebException, as if offline.
                host.Cloud = (path, body) => path.EndsWith("/Settings") ? SettingsJson : throw new WebException("offline");
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsManager.CacheFile));
                // Written before the service is constructed, so the cached settings are available
                // at start.
                File.WriteAllText(SettingsManager.CacheFile, SettingsJson);   // the cached settings, read at start
                var service = new SecurePrintService();
                service.Start();
                try
                {
                    // The Print Agent finds the port in SpoolerService.config.
                    var port = (int)JObject.Parse(File.ReadAllText(Path.Combine(host.DataFolder, "SpoolerService", "SpoolerService.config")))["LocalServicePort"];
                    var ep = $"http://127.0.0.1:{port}/SecurePrintService";
                    Assert.Equal(ep, service.LocalServiceBaseUri);

                    // A local account the Print Agent associated with a domain user is that user.
                    Call("POST", ep + "/AssociateUser", JsonConvert.SerializeObject(new { UserName = "alice", DomainName = Environment.MachineName, ReportedUserName = "alice", ReportedDomainName = "CORP", IsLocalUser = false }));
                    // When associations are applied (true), alice resolves to the lower-cased
                    // domain key; without them, and for the unassociated dave, the local key is
                    // kept.
                    Assert.Equal("corp\\alice", UserFactory.UserFrom("alice", Environment.MachineName, true).Key);
                    Assert.Equal("mg:test\\alice", UserFactory.UserFrom("alice", Environment.MachineName, false).Key);
                    Assert.Equal("mg:test\\dave", UserFactory.UserFrom("dave", Environment.MachineName, true).Key);
                    // No token has been fetched for alice, so there is no login email and the
                    // answer is JSON null.
                    Assert.Equal("null", Call("GET", ep + "/Users/CORP/alice/OpenIdLoginEmail"));

                    // Registering answers with the settings' authentication provider and starts
                    // SetupGuide with --register.
                    Assert.Equal("\"ActiveDirectory\"", Call("POST", ep + "/RegisterUser/CORP/alice"));
                    Assert.Contains("SetupGuide --register", host.Started);

                    // bob is mapped to US, whose ProtectUserName is 0; carol is in no mapping and
                    // gets null rather than the default region's settings.
                    Assert.Equal(0, (int)JObject.Parse(Call("GET", ep + "/Users/CORP/bob/DataProtectionSettings"))["ProtectUserName"]);
                    Assert.Equal("null", Call("GET", ep + "/Users/CORP/carol/DataProtectionSettings"));

                    var regions = JObject.Parse(Call("GET", ep + "/DataPrivacyRegions?refresh=True"));
                    Assert.Equal("EU", (string)regions["DeploymentDefaultRegion"]);
                    Assert.Equal(new[] { "EU", "US" }, regions["Regions"].Select(x => (string)x["RegionCode"]));

                    // The request XML travels as a JSON string, and the answer is a JSON string
                    // that holds the XML reply.
                    var policy = JsonConvert.DeserializeObject<string>(Call("POST", ep + "/GetUserPolicyInformation", JsonConvert.SerializeObject("<Request><UserName>alice</UserName><Domain>CORP</Domain></Request>")));
                    Assert.Contains("<Registered>true</Registered>", policy);
                    // alice is absent from UserRegions, so she falls under the default region EU.
                    Assert.Contains("<DataPrivacyRegion>EU</DataPrivacyRegion>", policy);

                    Call("POST", ep + "/JobMetaData/" + Guid.NewGuid(), "{\"Identifier\":1}");
                    // An unknown path gives 404, and a request with no user name gives 400.
                    var ex = Assert.Throws<WebException>(() => Call("GET", ep + "/NoSuchCall"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
                    ex = Assert.Throws<WebException>(() => Call("POST", ep + "/GetUserPolicyInformation", "\"<Request/>\""));
                    Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)ex.Response).StatusCode);
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        [Fact]
        public void SecureQueue_AcceptsAJobFromIppClient_AndReportsIt()
        {
            using (var host = new TestHost())
            {
                var service = new SecurePrintService();
                // Set by the static JobReported event once the service has handled the job; the
                // handler is removed in finally so it outlives neither this test nor the service.
                var reported = new ManualResetEventSlim();
                EventHandler onReported = (s, e) => reported.Set();
                JobReporter.JobReported += onReported;
                service.Start();
                try
                {
                    var client = new IppClient(new Uri(host.IppUrl));
                    // The writer sends the 13 bytes of "%PDF-1.4 test". With waitForCompletion
                    // false the call returns without waiting, and the test waits on the event
                    // instead.
                    client.ReleaseJob(new IppClientPrintJob
                    {
                        JobName = "report.pdf",
                        RequestingUserName = "alice",
                        DocumentFormat = "application/pdf",
                        JobDataWriter = (stream, request) => stream.Write(Encoding.ASCII.GetBytes("%PDF-1.4 test"), 0, 13),
                    }, waitForCompletion: false);

                    Assert.True(reported.Wait(10000));
                    // Exactly one job folder is expected, holding the raw data in job.dat and the
                    // job details in job.json.
                    var job = Directory.GetDirectories(SecurePrintService.JobsFolder).Single();
                    Assert.Equal("%PDF-1.4 test", File.ReadAllText(Path.Combine(job, "job.dat")));
                    var info = JObject.Parse(File.ReadAllText(Path.Combine(job, "job.json")));
                    Assert.Equal("alice", (string)info["User"]);
                    Assert.Equal("report.pdf", (string)info["JobName"]);
                }
                finally
                {
                    JobReporter.JobReported -= onReported;
                    service.Stop();
                }
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task UserTokens_ComeFromTheCloudAndAreCached_OfflineJobsAreKeptWhileItIsDown()
        {
            using (var host = new TestHost())
            {
                // Counts the tokens issued, so each new token can be told apart by its number.
                var issued = 0;
                host.Cloud = (path, body) =>
                {
                    if (path.EndsWith("/Settings")) return SettingsJson;
                    var request = JObject.Parse(body);
                    // Every token request must carry the customer id from the settings.
                    Assert.Equal("cust-42", (string)request["CustomerId"]);
                    return JsonConvert.SerializeObject(new { AccessToken = "tok-" + (string)request["UserName"] + "-" + (++issued), ExpiresIn = 600, Email = "alice@corp.example" });
                };
                var service = new SecurePrintService();
                service.Start();
                try
                {
                    Assert.True(await service.SettingsManager.RefreshAsync());
                    var alice = UserFactory.UserFrom("alice", "CORP", false);
                    Assert.Equal("tok-alice-1", await service.UserTokenManager.GetUserAccessTokenAsync(alice));
                    // The second call returns the cached token; passing true forces a new one from
                    // the cloud.
                    Assert.Equal("tok-alice-1", await service.UserTokenManager.GetUserAccessTokenAsync(alice));
                    Assert.Equal("tok-alice-2", await service.UserTokenManager.GetUserAccessTokenAsync(alice, true));
                    // The email from the token answer is now served by the local API.
                    Assert.Equal("\"alice@corp.example\"", Call("GET", service.LocalServiceBaseUri + "/Users/CORP/alice/OpenIdLoginEmail"));

                    // Online: the cloud IPP job goes on.
                    var jobFile = Path.Combine(host.DataFolder, "cloud.job");
                    File.WriteAllText(jobFile, "job");
                    // While the cloud is reachable no backup is made and the call returns null.
                    Assert.Null(service.OfflinePrintSupport.BackupCloudIppJob("7", "alice", "CORP", "doc", jobFile, "Secure", true, null));

                    // Offline: the job is kept and numbered.
                    host.Cloud = (path, body) => throw new WebException("down");
                    // The failed refresh marks the cloud as down, so the next jobs are kept.
                    Assert.False(await service.SettingsManager.RefreshAsync());
                    // Kept jobs are numbered in order, 1 then 2, and each number names a folder
                    // holding a copy of the job file as job.dat.
                    Assert.Equal(1L, service.OfflinePrintSupport.BackupCloudIppJob("7", "alice", "CORP", "doc", jobFile, "Secure", true, null));
                    Assert.Equal(2L, service.OfflinePrintSupport.BackupCloudIppJob("8", "alice", "CORP", "doc", jobFile, "Secure", true, null));
                    Assert.Equal("job", File.ReadAllText(Path.Combine(OfflinePrintSupport.OfflineJobsFolder, "2", "job.dat")));
                    // The customer id from the earlier settings is kept after the failed refresh.
                    Assert.Equal("cust-42", service.Identity.CustomerId);
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        [Fact]
        public void Notifications_AndSessionLogon_ReachTheUsersSession()
        {
            using (var host = new TestHost())
            {
                var service = new SecurePrintService();
                // Double quotes in the job name reach the started command as single quotes.
                service.NotificationServer.NotifyJobReadyToRelease("alice", "CORP", "doc \"1\"");
                // Only one process is expected, so nothing is started for the upload failure of
                // "nobody".
                service.NotificationServer.NotifyJobUploadFailed("nobody", "CORP", "doc");
                Assert.Equal(new[] { "JobManagement --notify=JobReadyToRelease --jobName=\"doc '1'\"" }, host.Started);

                service.OnSessionLogon(1);
                // The logon is handled asynchronously, so the test polls up to 100 times at 50 ms,
                // about 5 seconds, for the locale.
                for (var i = 0; i < 100 && host.UsersLocale == null; i++) Thread.Sleep(50);
                Assert.Equal("fr-CA", host.UsersLocale);
            }
        }
    }
}
