/*
 * Builds the cloud connector: a WebSocket exchange client addressed by a routing key, carrying
 * client version details and an RSA-signed authorization, with proxy and certificate checking
 * taken from the agent configuration. CreateCloudConnector is the only public entry point; it
 * derives the routing key and certificate setting, delegates building the client to
 * CreateWebSocketExchangeClient and wraps the result in a CloudConnector that registers the
 * service implementation.
 */
using Evritro.Mps.JsonRpc;
using Evritro.Mps.JsonRpc.WebSockets;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector
{
    public static class Factory
    {
        /// <summary>
        /// Reported to the server in the ClientApiVersion entry of the client info.
        /// </summary>
        private const string ClientApiVersion = "5";

        /// <summary>
        /// For customer "c1" and agent "a7" the routing key becomes "c1#device-scout-group#a7";
        /// certificate checking is skipped only when the configuration does not enforce validation.
        /// </summary>
        public static ICloudConnector CreateCloudConnector(
            string customerId,
            RSACryptoServiceProvider rsaCryptoProvider,
            string agentId,
            string webSocketUri,
            IClientSiteService serviceImpl)
        {
            // Scout group composite identifier
            var scoutClientRoutingKey = $"{customerId}#device-scout-group#{agentId}";

            //if certificate validation is not enforced 
            //then webSocket ssl connection should bypassServerCertificateCheck.
            var bypassServerCertificateCheck = !AgentConfiguration.Instance.Communication.EnforceCertificateValidation;

            return new CloudConnector(
                CreateWebSocketExchangeClient(
                    webSocketUri,
                    scoutClientRoutingKey,
                    new AuthorizationProvider(customerId, rsaCryptoProvider),
                    bypassServerCertificateCheck
                ), serviceImpl);
        }

        private static IWebSocketExchangeClient CreateWebSocketExchangeClient(
            string webSocketUri,
            string routingKey,
            IAuthorizationProvider authorizationProvider,
            bool bypassServerCertificateCheck
        )
        {
            // Built once per client; the provider below hands back this same dictionary every
            // time, so the version is read only once.
            var additionalClientInfo =
                new Dictionary<string, string>
                {
                    {"ClientVersion", GetAgentVersion().ToString()},
                    {"ClientApiVersion", ClientApiVersion},
                    {"ClientType", "DeviceScout"}
                };

            // A null Proxy section also yields no proxy, because the pattern check fails on null;
            // a missing port becomes 0.
            var agentProxySettings = AgentConfiguration.Instance.Communication.Proxy;
            
            // Return null webProxy object if proxy type is not customised
            WebProxy webProxy =
                agentProxySettings is not { ProxyType: ProxyType.CustomisedProxy }
                    ? null
                    : new WebProxy(agentProxySettings.ServerAddress, agentProxySettings.ServerPort.GetValueOrDefault());
            return new WebSocketExchangeClient(webSocketUri, routingKey, () => webProxy,
                bypassServerCertificateCheck)
            {
                AdditionalClientInfoProvider = () => additionalClientInfo,
                AuthorizationProvider = authorizationProvider
            };
        }

        private static Version GetAgentVersion()
        {
            // Uses the file version attribute of the assembly holding CloudConnector; without that
            // attribute the version falls back to 0.0.
            return new Version((typeof(CloudConnector).Assembly
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute)).FirstOrDefault() as
                AssemblyFileVersionAttribute)?.Version ?? "0.0");
        }

        /// <summary>
        /// Turns a tag into an authorization string signed with the customer's RSA key.
        /// </summary>
        private class AuthorizationProvider : IAuthorizationProvider
        {
            private readonly string _customerId;
            private readonly RSACryptoServiceProvider _rsaCryptoProvider;

            [SuppressMessage("Security", "CA5350: Microsoft.Security",
                Justification = "Required by WebSocket Secure protocol")]
            public AuthorizationProvider(string customerId, RSACryptoServiceProvider rsaCryptoProvider)
            {
                _customerId = customerId;
                _rsaCryptoProvider = rsaCryptoProvider;
            }

            [SuppressMessage("Security", "CA5350: Microsoft.Security",
                Justification = "Required by WebSocket Secure protocol")]
            public string GetAuthorization(string tag)
            {
                // A null tag throws before any signing; the tag is signed as its UTF-8 bytes using
                // SHA-1 with PKCS#1 v1.5 padding.
                var data = Encoding.UTF8.GetBytes(tag ?? throw new ArgumentNullException(nameof(tag)));
                var signature = _rsaCryptoProvider.SignData(data, HashAlgorithmName.SHA1,
                    RSASignaturePadding.Pkcs1);

                // The result has the form "rsa-signature <customerId>:<base64 signature>",
                // formatted with the invariant culture.
                return string.Format(CultureInfo.InvariantCulture, "{0} {1}:{2}", "rsa-signature", _customerId,
                    Convert.ToBase64String(signature));
            }
        }
    }
}
