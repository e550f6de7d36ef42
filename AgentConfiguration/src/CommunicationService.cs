/*
 * Implements the configuration tool's server and service operations and is exported through MEF as
 * ICommunicationService. TestServerUri pings the server's registration endpoint over HTTP,
 * directly or through an optional proxy, and GetDefaultProxySetting derives proxy defaults for a
 * URL from the system proxy. RefreshConfiguration and GetNextConfigPollingTime call the running
 * agent through one shared status service proxy, which Dispose releases, and RestartMPSService
 * stops and then starts the agent Windows service. Static helpers parse NAME=value command-line
 * arguments, normalise server URLs to HTTPS, build the full meters-and-alerts endpoint URL and
 * turn HTTP 404 and 410 failures into localized registration messages.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration
{
    /// <summary>
    /// Communication service.
    /// </summary>
    [Export(typeof(ICommunicationService))]
    sealed internal class CommunicationService : ICommunicationService, IDisposable
    {
        private const string ConfigPollingTaskName = "ConfigurationPolling";

        /// <summary>
        /// Fallback returned by GetServerAppPath when the ServerAppPath app setting is missing or
        /// empty.
        /// </summary>
        private const string ServerAppPath = "/ManagedPrintServices/MetersAndAlerts";

        #region Arguments 
        /// <summary>
        /// Keys into the dictionary built by GetArguments, which upper-cases every argument name,
        /// so these constants are upper-case.
        /// </summary>
        public const string Arg_ServerUrl = "SERVER_URL";
        public const string Arg_RegistrationCode = "REGISTRATION_CODE";
        public const string Arg_Proxy_Type = "PROXY_TYPE";
        public const string Arg_Proxy_Server = "PROXY_SERVER";
        public const string Arg_Proxy_Port = "PROXY_PORT";
        public const string Arg_Proxy_Username = "PROXY_USERNAME";
        public const string Arg_Proxy_Password = "PROXY_PASSWORD";
        public const string Arg_Validate_Ssl = "VALIDATE_SSL";
      
        #endregion

        /// <summary>
        /// One status service proxy serves both RefreshConfiguration and GetNextConfigPollingTime,
        /// and Dispose releases it.
        /// </summary>
        private readonly AgentStatusServiceProxy statusServiceProxy = new AgentStatusServiceProxy();

        #region ICommunicationsService Implementation
        public bool TestServerUri(string uriString, bool enforceCertValidation, ProxySetting proxySetting, out string testResultDesc)
        {
            testResultDesc = string.Empty;

            //First, check the format of the uri
            uriString = uriString + "/AgentRegistration/Ping";

            Uri uri;
            // A relative or malformed string fails here with the invalid-URI text and no request
            // is sent. A null uriString concatenates to just the relative ping path, so it fails
            // here as well.
            bool isSucceeded = Uri.TryCreate(uriString, UriKind.Absolute, out uri);
            if (!isSucceeded)
            {
                testResultDesc = Resources.Strings.UIInvalidUriText;
                return false;
            }
            
            // Second, check connectivity.
            CertificateValidation.Setup(enforceCertValidation);

            // For a non-HTTP scheme such as file or ftp the cast yields null, and the method
            // throws instead of returning false.
            var request = WebRequest.Create(uri) as HttpWebRequest;
            if (request is null)
            {
                throw new InvalidOperationException("uri not http");
            }

            request.Method = "GET";
            request.ContentType = "application/json";
            request.ContentLength = 0;
            request.KeepAlive = false;
            if (proxySetting.HasProxy)
            {
                // The port falls back to 8080 when ProxyPort is null. The host is passed through
                // GetUriSafeHost before WebProxy receives it.
                var webProxy = new WebProxy(ProxyConfiguration.GetUriSafeHost(proxySetting.ProxyServer), proxySetting.ProxyPort ?? 8080); //Default 8080!

                if (proxySetting.HasProxyAuthentication)
                {
                    webProxy.Credentials = new NetworkCredential(proxySetting.ProxyUsername, proxySetting.ProxyPassword);
                }

                request.Proxy = webProxy;
            }
            else
            {
                // A null proxy bypasses the system proxy, so the test goes straight to the server.
                request.Proxy = null;
            }

            HttpWebResponse response = null;
            try
            {
                // GetResponse throws a WebException for error statuses such as 404 or 500, so
                // those end in the catch below. The non-OK branch is reached only for other
                // success codes.
                response = request.GetResponse() as HttpWebResponse;

                Logger.Log("[CommunicationService](TestServerUri) Server response status code is ({0}){1}.", response.StatusCode, response.StatusDescription);

                isSucceeded = response.StatusCode.Equals(HttpStatusCode.OK);

                testResultDesc = isSucceeded ? Resources.Strings.ServerTestSuccessText : Resources.Strings.ServerTestGeneralErrorText; 
            }
            catch (WebException ex)
            {
                Logger.LogError(ex, "[CommunicationService](TestServerUri) An WebException has occurred in the server address testing.");
                isSucceeded = false;

                // The raw WebException text is shown to the user rather than a localized message.
                testResultDesc = ex.Message;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[CommunicationService](TestServerUri) An exception has occurred in the server address testing.");
                isSucceeded = false;
                testResultDesc = Resources.Strings.ServerTestGeneralErrorText;
            }
            finally
            {
                // Releases the connection. The response is still null when GetResponse threw.
                response?.Close();
            }

            return isSucceeded;
        }

        public void RestartMPSService() 
        {
            RestartService(BrandingHelper.AgentServiceName);
        }

        /// <summary>
        /// Stops and then starts the service, passing each step 6 attempts and a 30-second wait.
        /// </summary>
        public static void RestartService(string serviceName)
        {
            int maxAttempts = 6; //Default value
            var taskWaitTime = TimeSpan.FromSeconds(30); // Default is 30!

            ServiceOperations.RobustStop(serviceName, maxAttempts, taskWaitTime);
            ServiceOperations.RobustStart(serviceName, maxAttempts, taskWaitTime);
        }

        /// <summary>
        /// Asks the system proxy which proxy it would use for uri. A null or unparsable uri
        /// produces a no-proxy result, and the authentication fields are always cleared.
        /// </summary>
        public ProxySetting GetDefaultProxySetting(string uri) 
        {
            var proxySetting = new ProxySetting();

            Uri tmpUri;
            Uri.TryCreate(uri, UriKind.Absolute, out tmpUri);

            var iWebProxy = WebRequest.GetSystemWebProxy();
            if (iWebProxy != null && tmpUri != null)
            {
                var proxyUri = iWebProxy.GetProxy(tmpUri);
                if (tmpUri.Equals(proxyUri))
                {
                    proxySetting.HasProxy = false;
                    proxySetting.ProxyServer = "";
                    proxySetting.ProxyPort = null;
                }
                else
                {
                    proxySetting.HasProxy = true;
                    proxySetting.ProxyServer = proxyUri.Host;
                    proxySetting.ProxyPort = proxyUri.Port;
                }
            }
            else 
            {
                proxySetting.HasProxy = false;
                proxySetting.ProxyServer = "";
                proxySetting.ProxyPort = null;
            }

            proxySetting.HasProxyAuthentication = false;
            proxySetting.ProxyUsername = "";
            proxySetting.ProxyPassword = "";

            //Return proxySetting
            return proxySetting;
        }

        /// <summary>
        /// Asks the running agent to reload its configuration. A failing call returns false, with
        /// the exception message in desc; an exception thrown by GetProxy itself is not caught
        /// here.
        /// </summary>
        public bool RefreshConfiguration(out string desc)
        {
            desc = "";
            var result = false;

            IAgentStatusService proxy = statusServiceProxy.GetProxy();
            try
            {
                proxy.RefreshConfiguration();
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                desc = ex.Message;
                Logger.LogError("[CommunicationService](RefreshConfiguration) Has exception, {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the next scheduled run of the agent's "externalConfigurationPolling" task.
        /// DateTime.MinValue tells the caller that the query failed.
        /// </summary>
        public DateTime GetNextConfigPollingTime()
        {
            DateTime result;

            IAgentStatusService proxy = this.statusServiceProxy.GetProxy();
            try
            {
                result = proxy.GetNextScheduleTime("externalConfigurationPolling");
            }
            catch (Exception ex)
            {
                result = DateTime.MinValue;
                Logger.LogError("[CommunicationService](GetNextConfigPollingTime) Has exception, {0}", ex.Message);
            }

            return result;
        }

        #region IDisposable Implementation
        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            this.statusServiceProxy?.Dispose();
        }
        #endregion

        #endregion //ICommunicationsService Implementation


        #region Public Methods

        public static Dictionary<string, string> GetArguments()
        {
            var results = new Dictionary<string, string>();

            foreach (var line in Environment.GetCommandLineArgs())
            {
                int i = line.IndexOf('=');
                if (i >= 0)
                {
                    var name = line.Substring(0, i).ToUpper();
                    var value = line.Substring(i + 1);
                    results[name] = value;
                }
            }

            return results;
        }

        public string GetServerAppPath()
        {
            // A non-empty ServerAppPath app setting overrides the built-in path.
            var exportServerAppPath = System.Configuration.ConfigurationManager.AppSettings["ServerAppPath"];
            if (string.IsNullOrEmpty(exportServerAppPath))
            {
                exportServerAppPath = ServerAppPath;
            }
            return exportServerAppPath;
        }

        /// <summary>
        /// If the ServerUrl ends with /ElteLix/AgentController.svc AND 
        /// the value of the AppPath begins with a /
        /// then change the AppPath to be /ElteLix/AgentController.svc + AppPath, e.g.
        ///  https://server/ElteLix/AgentController.svc/ManagedPrintServices/MetersAndAlerts. 
        ///  This is so that POSTs to https://server/ElteLix/AgentController.svc/ManagedPrintServices/MetersAndAlerts 
        ///  get routed through the Blueprint agent controller 
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="appPath"></param>
        /// <returns></returns>
        public static string GetMPSServerAppFullPath(string baseUrl, string appPath)
        {
            baseUrl = FormulatedServerUrl(baseUrl);
            string appFullPath = null;
            appPath = AppPathIsRelativeForBlueprint(baseUrl, appPath);

            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
            {
                if (Uri.TryCreate(baseUri, appPath, out var fullAppUri))
                {
                    // Only HTTPS results are returned. An explicit http base or an unparsable base
                    // leaves the result null.
                    if (fullAppUri.Scheme == Uri.UriSchemeHttps)
                    {
                        appFullPath = fullAppUri.ToString();
                    }
                }
            }
            return appFullPath;
        }

        /// <summary>
        /// Returns appPath unchanged unless both conditions hold. When appPath is not accessed,
        /// because the base has no controller suffix, a null appPath does not fail.
        /// </summary>
        private static string AppPathIsRelativeForBlueprint(string baseUrl, string appPath)
        {
            return baseUrl.EndsWith("/ElteLix/AgentController.svc")
                && appPath.StartsWith("/")
                    ? $"/ElteLix/AgentController.svc{appPath}"
                    : appPath;
        }

        public static string FormulatedServerUrl(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return string.Empty;
            }

            string uri = serverUrl.Trim('/', ' ');
            if (uri.IndexOf("://", StringComparison.OrdinalIgnoreCase) < 0)
            {
                uri = $"{Uri.UriSchemeHttps}://{uri}";
            }

            return uri;
        }


        /// <summary>
        /// Keeps the exception's own message unless the exception, or its direct inner exception,
        /// is a WebException carrying an HTTP response with status 404 or 410. Those two statuses
        /// map to localized registration messages. A null argument throws.
        /// </summary>
        internal static string TranslateExceptionMessage(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            var message = exception.Message;
            var webException = exception as WebException;
            if (webException is null)
            {
                webException = exception.InnerException as WebException;
            }
            // A WebException without a response, such as a connection failure, keeps the original
            // message.
            if (webException?.Response is HttpWebResponse httpWebResponse)
            {
                switch (httpWebResponse.StatusCode)
                {
                    case HttpStatusCode.NotFound:
                        message = Strings.RegistrationErrorStatusNotFound;
                        break;
                    case HttpStatusCode.Gone:
                        message = Strings.RegistrationErrorStatusGone;
                        break;
                }
            }
            return message;
        }


        #endregion
    }
}
