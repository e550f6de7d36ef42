/*
 * Checks the agent's configuration and registration against the TestEnvironment shared by the
 * "agent" collection. It covers saving and reloading proxy settings, decrypting both
 * customer-secret formats, registering with a local server and reloading the saved registration,
 * and SNMPv3 password encryption with the saved customer key. AgentConfiguration.Instance is a
 * singleton, so each test sets the server URL and proxy it needs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElteLix.PrintAgent;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, and they receive the same
    /// TestEnvironment instance.
    /// </summary>
    [Collection("agent")]
    public class ConfigurationAndRegistrationTests
    {
        private const string SecretJson = "{\"CustomerName\":\"Acme\",\"RegistrationCode\":\"CODE-1\",\"SiteKey\":\"site\"}";

        private readonly TestEnvironment environment;

        public ConfigurationAndRegistrationTests(TestEnvironment environment)
        {
            this.environment = environment;
        }

        [Fact]
        public void ConfigurationIsSavedAndLoadedWithItsProxySettings()
        {
            var configuration = AgentConfiguration.AgentConfiguration.Instance;
            Assert.Equal(Path.Combine(this.environment.ApplicationDataPath, "Registration"), configuration.Product.RegistrationPath);

            configuration.Communication.ServerUrl = "http://127.0.0.1:8099/mps";
            var proxy = new ProxySetting(configuration)
            {
                HasProxy = true,
                ProxyServer = "proxy.example",
                ProxyPort = 3128,
                HasProxyAuthentication = true,
                ProxyUsername = "user",
                ProxyPassword = "proxy-secret",
            };
            // Flush copies the edited proxy settings into the configuration before it is saved.
            proxy.Flush();
            configuration.SaveConfiguration();
            // The proxy password must not appear as plain text in the saved XML.
            Assert.DoesNotContain("proxy-secret", File.ReadAllText(Path.Combine(this.environment.ApplicationDataPath, "AgentConfiguration.xml")));

            configuration.Communication.Proxy.UpdateSetting(new ProxySetting());
            configuration.Communication.ServerUrl = null;
            // The proxy and server URL in memory are cleared first, so the values checked below
            // can only come from the file.
            configuration.LoadConfiguration();

            // ServerAgentsUrl is the server URL with "/Agents" added.
            Assert.Equal("http://127.0.0.1:8099/mps/Agents", configuration.Communication.ServerAgentsUrl);
            var loaded = new ProxySetting(configuration);
            Assert.True(loaded.HasProxy && loaded.HasProxyAuthentication);
            Assert.Equal(ProxyType.CustomWebProxy, configuration.Communication.Proxy.ProxyType);
            Assert.Equal(new object[] { "proxy.example", 3128, "user", "proxy-secret" }, new object[] { loaded.ProxyServer, loaded.ProxyPort, loaded.ProxyUsername, loaded.ProxyPassword });

            // Switching the proxy off forgets its server and credentials.
            new ProxySetting(configuration) { HasProxy = false }.Flush();
            Assert.Equal(ProxyType.None, configuration.Communication.Proxy.ProxyType);
            Assert.Null(configuration.Communication.Proxy.Password);
            // GetUriSafeHost returns only the host, without the scheme, port or path.
            Assert.Equal("proxy.example", ProxyConfiguration.GetUriSafeHost("http://proxy.example:3128/path"));
        }

        [Fact]
        public void CustomerSecretIsDecryptedInTheV1AndLegacyFormats()
        {
            // Files made as the print agent's code makes them: V1 with the site encryption key, legacy without a header.
            byte[] v1 = SecurityUtil.EncryptCustomerSecretV1(Encoding.UTF8.GetBytes(SecretJson), "site-encryption-key");
            byte[] legacy = SaltedProtectData.Protect("<LEGACY_CUSTOMER_SECRET_PASSWORD>", Encoding.UTF8.GetBytes(SecretJson));

            // The header check tells V1 data apart from legacy data, which has no header.
            Assert.True(AgentRegistration.IsCustomerSecretV1Encrypted(v1));
            Assert.False(AgentRegistration.IsCustomerSecretV1Encrypted(legacy));
            Assert.Equal(SecretJson, Encoding.UTF8.GetString(AgentRegistration.DecryptMPSCustomerSecretV1("site-encryption-key", v1)));
            Assert.Equal(SecretJson, Encoding.UTF8.GetString(AgentRegistration.DecryptLegacyMPSCustomerSecret(legacy)));

            // A wrong site key makes V1 decryption throw CryptographicException.
            Assert.Throws<CryptographicException>(() => AgentRegistration.DecryptMPSCustomerSecretV1("wrong", v1));
        }

        [Fact]
        public void RegistrationIsSavedAndLoadedAfterRegisteringWithTheServer()
        {
            using (var server = new MpsServerStandIn())
            {
                var configuration = AgentConfiguration.AgentConfiguration.Instance;
                configuration.Communication.ServerUrl = server.ServerUrl;
                // The proxy is reset here because the previous test may have left one in the
                // shared configuration.
                configuration.Communication.Proxy.UpdateSetting(new ProxySetting());
                // A new 1024-bit RSA key pair is exported as XML with its private part.
                var keys = new CustomerKeys { SiteKey = "site", PrivateKey = new RSACryptoServiceProvider(1024).ToXmlString(true), SitePassword = "pw" };

                var registration = new AgentRegistration();
                // A registration code the server does not accept makes Register throw and leaves
                // the agent unregistered.
                Assert.ThrowsAny<Exception>(() => registration.Register("WRONG", keys));
                Assert.False(registration.IsRegistered);

                registration.Register("CODE-1", keys);
                // Saving the customer keys here is also what gives the SNMPv3 manager the key it
                // uses further down.
                registration.SaveCustomerKeys();
                registration.SaveRegistration();

                // A fresh instance loads everything from disk, so the checks below test the saved
                // files.
                var loaded = new AgentRegistration();
                Assert.True(loaded.TryLoadRegistration());
                Assert.Equal(registration.AgentGuid, loaded.AgentGuid);
                // The username and password come from the server's reply, and the registration
                // code is the one given.
                Assert.Equal(new[] { "agent-user", "agent-password", "CODE-1" }, new[] { loaded.Username, loaded.Password, loaded.RegistrationCode });
                Assert.Equal(keys.PrivateKey, loaded.CustomerKeys.PrivateKey);
                // The CloudConnector endpoint ends with the agent's GUID.
                Assert.Equal("ws://127.0.0.1:1/" + loaded.AgentGuid, loaded.GetPublicApis(true).Single(api => api.Name == "CloudConnector").Endpoint);
                // The saved registration file must not contain the agent password as plain text.
                Assert.DoesNotContain("agent-password", File.ReadAllText(Path.Combine(configuration.Product.RegistrationPath, "Registration.dat"), Encoding.UTF8));

                // SNMPv3 passwords are exchanged with the server encrypted with the customer key.
                var v3 = new SnmpV3Configuration { ConfigurationGuid = "g", Username = "u", AuthenticationProtocol = "SHA", AuthenticationPassword = "auth-pw", PrivacyProtocol = "AES", PrivacyPassword = "priv-pw" };
                var configurations = new SnmpV3Configurations { Configurations = new[] { v3 } };
                Assert.True(SnmpV3ConfigurationsManager.Instance.HasCustomerKeys);
                SnmpV3ConfigurationsManager.Instance.RsaEncryptPasswords(configurations);
                // After encryption the password differs from the plaintext, and decryption
                // restores both passwords.
                Assert.NotEqual("auth-pw", v3.AuthenticationPassword);
                SnmpV3ConfigurationsManager.Instance.RsaDecryptPasswords(configurations);
                Assert.Equal(new[] { "auth-pw", "priv-pw" }, new[] { v3.AuthenticationPassword, v3.PrivacyPassword });
                Assert.True(SnmpV3ConfigurationsManager.Validate(v3));
                // A privacy setting without any authentication fails validation. So does an
                // authentication protocol with no password, written here as SHA1.
                Assert.False(SnmpV3ConfigurationsManager.Validate(new SnmpV3Configuration { ConfigurationGuid = "g", Username = "u", PrivacyProtocol = "AES", PrivacyPassword = "p" }));
                Assert.False(SnmpV3ConfigurationsManager.Validate(new SnmpV3Configuration { ConfigurationGuid = "g", Username = "u", AuthenticationProtocol = "SHA1" }));
            }
        }
    }
}
