/*
 * Drives three parts of the agent configuration tool against the server stub of the shared
 * AgentEnvironment: unattended setup, the first-run wizard and the communication tab. The
 * constructor resets the environment before each test, so every test starts unregistered and
 * pointed at the stub. The collection attribute gives all tests one environment and runs them one
 * after another. Private members of the setup and the wizard are reached through reflection.
 * WriteCustomerSecret prepares the encrypted customer secret and the site key files that
 * registration reads. Settings go through the AgentConfiguration singleton, which the tests reload
 * to see what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Caliburn.Micro;
using ElteLix.AssetManagement.Library.Security;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels;
using Newtonsoft.Json;
using Xunit;
using AgentConfig = ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration.AgentConfiguration;

namespace AgentConfiguration.Tests
{
    [Collection("agent")]
    public class AgentConfigurationTests
    {
        private readonly AgentEnvironment environment;

        /// <summary>
        /// xUnit builds a new instance of this class for every test, so Reset runs before each one.
        /// </summary>
        public AgentConfigurationTests(AgentEnvironment environment)
        {
            this.environment = environment;
            environment.Reset();
        }

        [Fact]
        public void UnattendedSetupSavesTheSettingsAndRegistersFromTheCustomerSecret()
        {
            // The secret is written before any setup call, since the registration step reads it
            // from the registration folder.
            string secretFile = WriteCustomerSecret("site-password");

            // A SERVER_URL that fails validation stops setup at once, returning false with this
            // message.
            Assert.False(MPSConfigureAgent.ConfigAndRegister(Arguments("SERVER_URL=http://mps.example"), out string error));
            Assert.Equal("Invalid server url address", error);

            // No SERVER_URL keeps the stored server. The settings are saved, then the agent service is
            // restarted before registering: Mono's ServiceController cannot, so setup stops there.
            Assert.False(MPSConfigureAgent.ConfigAndRegister(Arguments("VALIDATE_SSL=No"), out error));
            // Comparing with a fresh NotImplementedException's message checks for the runtime's
            // default text without spelling it out.
            Assert.Equal(new NotImplementedException().Message, error);
            // Setup stopped before registering, yet VALIDATE_SSL was already saved, as the reload
            // below shows.
            Assert.False(new AgentRegistration().TryLoadRegistration());
            AgentConfig.Instance.LoadConfiguration();
            Assert.False(AgentConfig.Instance.Communication.EnforceCertificateValidation);

            // The registration step after the restart registers with the code in the file.
            Assert.True(RegisterAgent(out error), error);
            var registration = new AgentRegistration();
            Assert.True(registration.TryLoadRegistration());
            Assert.Equal(environment.Server.CustomerName, registration.CustomerName);
            Assert.Equal("site-password", registration.CustomerKeys.SitePassword);
            // After a successful registration the secret file is gone, and a second call is
            // refused with the already-registered message.
            Assert.False(File.Exists(secretFile));
            Assert.False(RegisterAgent(out error));
            Assert.Equal("Agent is already registered", error);

            // The result is not checked; only the saved proxy values matter here.
            MPSConfigureAgent.ConfigAndRegister(Arguments("PROXY_TYPE=Http", "PROXY_SERVER=proxy.example", "PROXY_PORT=3128", "PROXY_USERNAME=user"), out error);
            AgentConfig.Instance.LoadConfiguration();
            var proxy = new ProxySetting(AgentConfig.Instance);
            // The five values are compared as one array so a single assertion reports them all;
            // giving a username turns on proxy authentication.
            Assert.Equal(new object[] { true, "proxy.example", 3128, true, "user" }, new object[] { proxy.HasProxy, proxy.ProxyServer, proxy.ProxyPort, proxy.HasProxyAuthentication, proxy.ProxyUsername });
            // This call had no VALIDATE_SSL, and certificate validation is enforced again, so the
            // earlier No did not carry over.
            Assert.True(AgentConfig.Instance.Communication.EnforceCertificateValidation);
            // The proxy is switched off and flushed so the stored configuration carries no proxy
            // into later tests.
            new ProxySetting(AgentConfig.Instance) { HasProxy = false }.Flush();
        }

        [Fact]
        public void FirstRunWizardTestsTheServerRegistersAndOffersTheDiscovery()
        {
            WriteCustomerSecret("wizard-password");
            var events = new EventAggregator();
            var published = new Recorder();
            // The recorder handles every message type, so the test can check what the wizard
            // published.
            events.Subscribe(published);
            var wizard = new InitialSetupViewModel(events, new CommunicationService()) { MpsRegistration = new MPSRegistration() };

            // FirstTimeSetup is private and is invoked through reflection rather than through the
            // wizard's UI.
            RunFirstTimeSetup(wizard);
            Assert.Equal("Printer Discovery", wizard.Status);
            Assert.True(wizard.ShowActionButton);
            // Exactly one RegisterEvent must be published, and it must carry the stub's customer
            // name.
            Assert.Equal(environment.Server.CustomerName, published.Messages.OfType<RegisterEvent>().Single().CustomerName);

            // The registration page shows the registration.
            var registrationPage = new RegistrationViewModel(events);
            Assert.True(registrationPage.IsRegistered);
            Assert.Equal(Strings.StatusTextRegistered, registrationPage.StatusText);
            Assert.Equal(environment.Server.CustomerName, registrationPage.CustomerName);

            // An unreachable server stops at the connection step, which leads to the configuration.
            AgentConfig.Instance.Communication.ServerUrl = "http://127.0.0.1:1";
            RunFirstTimeSetup(wizard);
            Assert.Contains("connection issue", wizard.Status);
            // GoConfiguration is expected to publish a single ConfigurationRequiredEvent, and the
            // last BusyEvent must clear the busy state.
            wizard.GoConfiguration();
            Assert.Single(published.Messages.OfType<ConfigurationRequiredEvent>());
            Assert.False(published.Messages.OfType<BusyEvent>().Last().IsBusy);
        }

        [Fact]
        public void CommunicationTabValidatesTestsAndReloadsTheSettings()
        {
            using (var service = new CommunicationService())
            {
                // The stub's URL without its trailing slash passes the test; a closed port fails
                // with some message, and text that is not a URI fails with the invalid-URI text.
                Assert.True(service.TestServerUri(environment.Server.ServerUrl.TrimEnd('/'), true, new ProxySetting(), out string result));
                Assert.Equal(Strings.ServerTestSuccessText, result);
                Assert.False(service.TestServerUri("http://127.0.0.1:1", true, new ProxySetting(), out result));
                Assert.False(string.IsNullOrEmpty(result));
                Assert.False(service.TestServerUri("no server", true, new ProxySetting(), out result));
                Assert.Equal(Strings.UIInvalidUriText, result);

                var tab = new CommunicationViewModel(service, null, null, new EventAggregator());
                // Setting the tab's ServerUrl writes straight into the configuration singleton; a
                // bare host with a trailing slash is expanded to https plus the MetersAndAlerts
                // path.
                tab.ServerUrl = "mps.example.com/";
                Assert.Equal("https://mps.example.com/ManagedPrintServices/MetersAndAlerts", AgentConfig.Instance.Communication.ServerUrl);
                Assert.True(tab.HasUnsavedSettings && tab.ServerTestUnknown && tab.CanTestServer);
                Assert.Equal(string.Empty, tab.Error);

                // Proxy fields are checked only while a proxy is used.
                tab.ProxyPort = 0;
                Assert.Null(tab["ProxyPort"]);
                tab.HasProxy = true;
                Assert.Equal(Strings.ErrorMessageProxyPort, tab["ProxyPort"]);
                Assert.Equal(Strings.ErrorMessageProxyServerAddress, tab["ProxyServer"]);
                Assert.False(tab.CanTestServer);
                tab.HasProxy = false;
                Assert.True(tab.CanTestServer);

                tab.ServerUrl = "http://mps.example.com";
                // A plain http URL of the host is rejected by the ServerUrl check, as the indexer
                // shows.
                Assert.Equal(Strings.ErrorMessageServerAddress, tab["ServerUrl"]);

                // Admin tab.
                tab.MaxLogFileSize = 0;
                // Error gathers the field errors, so the log size message is checked with
                // Contains.
                Assert.Contains(Strings.ErrorMessageMaxLogFileSize, tab.Error);
                tab.IsOffUpdatesChecked = true;
                tab.IsAutoUpdatesChecked = false;
                // With Off checked and Auto cleared, the configuration ends with updates turned
                // off.
                Assert.Equal(ServiceUpdateType.Off, AgentConfig.Instance.AgentService.UpdateType);

                // Reloading drops the unsaved edits: the URL returns to the one Reset saved, the
                // log size is non-zero again and the unsaved flag clears.
                tab.ReLoadConfiguration();
                Assert.Equal(environment.Server.ServerUrl.TrimEnd('/'), AgentConfig.Instance.Communication.ServerUrl);
                Assert.NotEqual(0, tab.MaxLogFileSize);
                Assert.False(tab.HasUnsavedSettings);
            }
        }

        private static void RunFirstTimeSetup(InitialSetupViewModel wizard)
        {
            // Exceptions thrown inside the method come back wrapped in a
            // TargetInvocationException.
            typeof(InitialSetupViewModel).GetMethod("FirstTimeSetup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, null);
        }

        private static bool RegisterAgent(out string error)
        {
            // The one-element array carries the out parameter: reflection writes the error message
            // back into arguments[0].
            var arguments = new object[] { null };
            bool registered = (bool)typeof(MPSConfigureAgent).GetMethod("RegisterAgent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
            error = (string)arguments[0];
            return registered;
        }

        private static Dictionary<string, string> Arguments(params string[] arguments)
        {
            // Each argument is split at its first '=' only, so values may contain '='; an argument
            // without '=' fails on a[1], and a repeated name throws in ToDictionary.
            return arguments.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);
        }

        /// <summary>
        /// Writes CustomerSecret.dat in the V1 format, with its site encryption key in the
        /// installation source folder, as the installer leaves them.
        /// </summary>
        private string WriteCustomerSecret(string sitePassword)
        {
            var keys = environment.Server.CustomerKeys;
            // The JSON carries the stub's registration code and keys together with the given site
            // password.
            string json = JsonConvert.SerializeObject(new { CustomerName = "Acme", RegistrationCode = environment.Server.RegistrationCode, keys.SiteKey, RsaKey = keys.PrivateKey, SitePassword = sitePassword });
            // The print agent's V1 writer (internal to JobProcessor), as the installer's secret is made.
            byte[] secret = (byte[])typeof(ElteLix.PrintAgent.SecurityUtil).GetMethod("EncryptCustomerSecretV1", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { Encoding.UTF8.GetBytes(json), sitePassword });

            string registrationPath = AgentConfig.Instance.Product.RegistrationPath;
            string source = Path.Combine(environment.ApplicationDataPath, "setup");
            Directory.CreateDirectory(source);
            // The site key file holds the password and a newline, in the setup folder that
            // InstallationSource.txt points to.
            File.WriteAllText(Path.Combine(source, "SiteEncryptionKey.txt"), sitePassword + Environment.NewLine);
            File.WriteAllText(Path.Combine(registrationPath, "InstallationSource.txt"), source);
            string secretFile = Path.Combine(registrationPath, "CustomerSecret.dat");
            File.WriteAllBytes(secretFile, secret);
            return secretFile;
        }

        /// <summary>
        /// Records every published message in the order it is handled.
        /// </summary>
        private sealed class Recorder : IHandle<object>
        {
            public List<object> Messages { get; } = new List<object>();

            public void Handle(object message) => Messages.Add(message);
        }
    }
}
