/*
 * Client for the local Secure Pull Print service over HTTP, plus the data contracts its replies
 * are read into. Each call looks the service endpoint up again, builds a URL under it and sends
 * one request through a new WebClient with UTF-8 encoding and no proxy. When no endpoint is
 * configured, most calls throw InvalidOperationException. GetOpenIdLoginEmail returns null
 * instead, and the policy query throws a connection-failure WebException so its retry loop treats
 * a missing endpoint like an unreachable service. Request and reply bodies are JSON, apart from
 * job metadata, which is posted as plain text.
 */
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace ElteLix.PrintAgent.Communication
{
    class SecurePrintServiceClient
    {
        /// <summary>
        /// Shared instance; the class has no fields of its own.
        /// </summary>
        public readonly static SecurePrintServiceClient Instance = new SecurePrintServiceClient();

        public void PostJobMetaData(Guid jobId, string metaData)
        {
            Logger.Log($"[SecurePrintServiceClient.PostJobMetaData] '{jobId}'");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                throw new InvalidOperationException("Secure Pull Print Service is not enabled.");
            }

            // The Guid uses its default hyphenated format in the path.
            string url = $"{ep}/JobMetaData/{jobId}";

            // Setting Proxy to null sends the request directly, without any system proxy.
            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                // The metadata string is sent as a UTF-8 body labelled application/octet-stream,
                // and the reply body is ignored.
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/octet-stream");
                webClient.UploadString(url, "POST", metaData);
            }
        }

        public void AssociateUser(LocalUserAssociation userAssociation)
        {
            Logger.Log($"[SecurePrintServiceClient.AssociateUser] '{userAssociation?.UserName}'");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                throw new InvalidOperationException("Secure Pull Print Service is not enabled.");
            }

            string url = $"{ep}/AssociateUser";

            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.UploadString(url, "POST", Utilities.JsonSerialize(userAssociation));
            }
        }

        public string GetOpenIdLoginEmail(ElteLix.PrintAgent.Contracts.User user)
        {
            Logger.Log($"[SecurePrintServiceClient.GetOpenIdLoginEmail] '{user?.Domain}\\{user?.Name}'");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                Logger.Log("[SecurePrintServiceClient.GetOpenIdLoginEmail] Secure Pull Print is not enabled. Return null.");
                return null;
            }

            // A missing domain or name returns null without a request, the same result as a
            // disabled service.
            if (string.IsNullOrEmpty(user?.Domain) || string.IsNullOrEmpty(user?.Name))
            {
                return null;
            }

            // Each path segment is escaped; for example, domain "CORP" and user "j doe" give
            // /Users/CORP/j%20doe/OpenIdLoginEmail.
            string url = ep + $"/Users/{Uri.EscapeDataString(user.Domain)}/{Uri.EscapeDataString(user.Name)}/OpenIdLoginEmail";

            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                webClient.Headers.Add("Content-Type", "application/json");
                // The reply is a JSON string, so the quotes and escapes are removed before it is
                // returned.
                var result = webClient.DownloadString(url);
                return Utilities.JsonDeserialize<string>(result);
            }
        }

        /// <summary>
        /// Only connection failures are retried, and only while i &gt; 1. With the default of 3,
        /// that means up to three attempts with two 5-second pauses, and the last failure
        /// propagates to the caller. Any other exception propagates at once.
        /// </summary>
        public string GetUserPolicyInformation(string requestXml, int retries = 3)
        {
            for(int i = retries; i > 0; i--)
            {
                try
                {
                    return GetUserPolicyInformationInternal(requestXml);
                }
                catch (WebException e) when (e.Status == WebExceptionStatus.ConnectFailure && i > 1)
                {
                    Logger.Log($"[SecurePrintServiceClient.GetUserPolicyInformation] Cannot connect to local SecurePrintService. Retry in 5 seconds");
                    System.Threading.Thread.Sleep(5000);
                }
            }

            // Reached only when retries is 0 or less, because every attempt either returns or, on
            // its last pass, lets its exception through.
            throw new InvalidOperationException();
        }

        private string GetUserPolicyInformationInternal(string requestXml)
        {
            Logger.Log($"[SecurePrintServiceClient.GetUserPolicyInformationInternal]");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                // The ConnectFailure status is what lets GetUserPolicyInformation retry a missing
                // endpoint.
                throw new WebException("Secure Pull Print Service is not running.", WebExceptionStatus.ConnectFailure);
            }

            string url = ep + "/GetUserPolicyInformation";

            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                webClient.Headers.Add("Content-Type", "application/json");
                // requestXml is sent as a JSON string literal, so the XML is quoted and escaped
                // inside the body, and the reply is decoded from a JSON string as well.
                string content = webClient.UploadString(url, "POST", Utilities.JsonSerialize(requestXml));
                return Utilities.JsonDeserialize<string>(content);
            }
        }

        public string RegisterUser(User user)
        {
            Logger.Log($"[SecurePrintServiceClient.RegisterUser] '{user.Name}@{user.Domain}'");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                throw new InvalidOperationException("Secure Pull Print Service is not enabled.");
            }

            string url = ep + $"/RegisterUser/{Uri.EscapeDataString(user.Domain)}/{Uri.EscapeDataString(user.Name)}";

            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                webClient.Headers.Add("Content-Type", "application/json");
                // The body is empty and the user travels only in the escaped path; the reply is
                // decoded with Newtonsoft.Json as a JSON string.
                var content = webClient.UploadString(url, "POST", "");
                return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(content);
            }
        }

        public DataProtectionSettings GetUserDataProtectionSettings(User user)
        {
            Logger.Log($"[SecurePrintServiceClient.GetUserDataProtectionSettings] '{user.Name}@{user.Domain}'");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                throw new InvalidOperationException("Secure Pull Print Service is not enabled.");
            }

            string url = ep + $"/Users/{Uri.EscapeDataString(user.Domain)}/{Uri.EscapeDataString(user.Name)}/DataProtectionSettings";

            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                webClient.Headers.Add("Content-Type", "application/json");
                string content = webClient.DownloadString(url);
                return Utilities.JsonDeserialize<DataProtectionSettings>(content);
            }
        }

        public GetDataPrivacyRegionsResponse GetDataPrivacyRegions(bool refresh = false)
        {
            Logger.Log($"[SecurePrintServiceClient.GetDataPrivacyRegions]");
            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();

            if (string.IsNullOrEmpty(ep))
            {
                throw new InvalidOperationException("Secure Pull Print Service is not enabled.");
            }

            // A bool interpolates as "True" or "False", giving for example ?refresh=True.
            string url = $"{ep}/DataPrivacyRegions?refresh={refresh}";

            using (WebClient webClient = new WebClient() { Encoding = Encoding.UTF8, Proxy = null })
            {
                string content = webClient.DownloadString(url);
                return Utilities.JsonDeserialize<GetDataPrivacyRegionsResponse>(content);
            }
        }

        /// <summary>
        /// Sends the same request as GetDataPrivacyRegions without blocking a thread.
        /// ConfigureAwait(false) lets the rest of the method run off the caller's context, and the
        /// using block spans the await, so the WebClient is disposed only after the download ends.
        /// </summary>
        public async Task<GetDataPrivacyRegionsResponse> GetDataPrivacyRegionsAsync(bool refresh = false)
        {
            Logger.Log($"[SecurePrintServiceClient.GetDataPrivacyRegionsAsync]");

            string ep = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();
            if (string.IsNullOrEmpty(ep))
            {
                throw new InvalidOperationException("Secure Pull Print Service is not enabled.");
            }

            string url = $"{ep}/DataPrivacyRegions?refresh={refresh}";

            using (WebClient webClient = new WebClient { Encoding = Encoding.UTF8, Proxy = null })
            {
                string json = await webClient.DownloadStringTaskAsync(url).ConfigureAwait(false);
                return Utilities.JsonDeserialize<GetDataPrivacyRegionsResponse>(json);
            }
        }
    }

    /// <summary>
    /// Protection choice for each personal field of a user, as returned by the service per user and
    /// per privacy region.
    /// </summary>
    [DataContract]
    public class DataProtectionSettings
    {
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectUserName { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectDomain { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectDocumentName { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectEmail { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectFullName { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectPhoneNumber { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectPosition { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectManager { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectDepartment { get; set; }
        [DataMember]
        public Contracts.AgentSettings.ProtectionType ProtectLocation { get; set; }
    }

    /// <summary>
    /// One privacy region offered by the service, with its own protection settings.
    /// </summary>
    [DataContract]
    public class DataPrivacyRegionForScout
    {
        [DataMember]
        public string RegionCode { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public bool OnPremiseOnly { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
        [DataMember]
        public DataProtectionSettings DataProtection { get; set; }
    }

    /// <summary>
    /// Reply to the DataPrivacyRegions request: the region list and the deployment's default
    /// region.
    /// </summary>
    [DataContract]
    public class GetDataPrivacyRegionsResponse
    {
        [DataMember]
        public DataPrivacyRegionForScout[] Regions { get; set; }
        [DataMember]
        public string DeploymentDefaultRegion { get; set; }
    }
}
