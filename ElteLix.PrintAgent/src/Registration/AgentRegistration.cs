/*
 * Holds the customer key that registers this agent, keeps it as a JSON file in the registration
 * folder and asks the beacon service about it. GetDefaultAgentRegistration builds one shared
 * instance: it loads the key file, checks the registration with the server and refreshes the
 * public API list, or falls back to the install config when no key loads. CheckRegistration,
 * ReportAgent and PingServer wrap server calls and turn exceptions into a false result plus an
 * error message. The CustomerKey property loads the key file on demand, while IsRegistered looks
 * only at the key already held.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using ElteLix.Library;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

#pragma warning disable 1591

namespace ElteLix.PrintAgent.Registration
{
    public partial class AgentRegistration
    {
        #region internal types

        #endregion

        #region public type

        public class GarnoDorCustomerSecret
        {
            public string CustomerId;
            public string CustomerName;
            public string ConsumerCredentialsKey;
            public string ConsumerCredentialsSecret;
            public string SiteKey;
            public string RsaKey;
            public string SitePassword;
        }

        #endregion

        #region private data

        #endregion

        /// <summary>
        /// Shared instance kept by GetDefaultAgentRegistration once created, whether or not it
        /// turned out to be registered.
        /// </summary>
        private static AgentRegistration defaultAgentRegistration;

        private CustomerKey customerKey;
        /// <summary>
        /// Each instance gets its own identity object, exposed read-only through SppIdentity.
        /// </summary>
        private SecurePullPrintIdentity sppIdentity = new SecurePullPrintIdentity();

        public AgentRegistration()
        {
        }

        #region constants

        // Constant strings
        private static string localCustomerKeyFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "CustomerKey.bin");
        /// <summary>
        /// These paths are fixed at type initialization from LocalConfig.Current.RegistrationPath,
        /// like the key file path above them.
        /// </summary>
        private static string localCustomerSecretFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, InstallConfig.CustomerSecretFileName);
        private static string localSetupIniFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, InstallConfig.InstallSetupFileName);

        #endregion

        #region public member functions - static

        public static AgentRegistration GetDefaultAgentRegistration()
        {
            // Only the first call does any loading; after that the stored instance is reused as
            // is, so a failed load or check is not retried.
            if (defaultAgentRegistration == null)
            {
                defaultAgentRegistration = new AgentRegistration();
                if (defaultAgentRegistration.LoadKeys())
                {
                    // Public APIs are synced only after the server accepts the key; the error
                    // message from a failed check is not used.
                    if (defaultAgentRegistration.CheckRegistration(out var errorMessage))
                    {
                        SyncPublicApisNoThrow();
                    }
                }
                else
                {
                    if (InstallConfig.HaveInstallConfigFile)
                    {
                        // Replaces the instance built above with the one read from the install
                        // config, or with null if that read fails.
                        InstallConfig.ReadInstallConfigFile(InstallConfig.InstallConfigFilePath, true, out defaultAgentRegistration);
                        InstallConfig.ReadInstallSetupFile(localSetupIniFile);
                    }
                }
            }
            // Callers get null unless the kept instance holds a key with a non-empty Customer, as
            // on the install-config path, whose registration has no key set.
            return (defaultAgentRegistration?.IsRegistered == true) ? defaultAgentRegistration : null;
        }

        public static string GetDefaultCustomer()
        {
            var defaultAgentRegistration = GetDefaultAgentRegistration();
            // Returns the literal UnregisteredCustomer when there is no registered default
            // instance.
            return defaultAgentRegistration == null ? "UnregisteredCustomer" : defaultAgentRegistration.CustomerKey.Customer;
        }
        #endregion

        #region public member functions

        public void SetCustomerKey(CustomerKey customerKey)
        {
            this.customerKey = customerKey;
        }

        /// <summary>
        /// Registering only writes the key already set with SetCustomerKey to disk; no server call
        /// is made here.
        /// </summary>
        public void Register()
        {
            SaveKeys();
        }

        public bool LoadKeys()
        {
            try
            {
                // If the file is gone, the catch also clears any key already in memory, so
                // LoadKeys can turn a registered instance into an unregistered one.
                if (!File.Exists(localCustomerKeyFile))
                {
                    throw new FileNotFoundException(string.Format("customer key file \"{0}\" is missing", localCustomerKeyFile), localCustomerKeyFile);
                }

                return LoadLocalEncryptedCustomerKey();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[AgentRegistration]");
                customerKey = null;
                return false;
            }
        }

        public void SaveKeys()
        {
            SaveLocalEncryptedCustomerKey();
        }

        #endregion

        #region private member functions

        private bool LoadLocalEncryptedCustomerKey()
        {
            // A key already held wins over the file, so calling LoadKeys twice with the file
            // present reads it only once.
            if (customerKey != null)
            {
                return true;
            }

            try
            {
                // The key file holds the CustomerKey as JSON, encrypted with the machine password.
                SetCustomerKey(Utilities.JsonReadFromFile<CustomerKey>(localCustomerKeyFile));
                Logger.Log("Loaded registration keys for customer {0}", CustomerKey?.DisplayName);
                // A file that parses to null leaves the instance unregistered and returns false.
                return customerKey != null;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "The encrypted customer key could not be loaded");
                customerKey = null;
                return false;
            }
        }

        private void SaveLocalEncryptedCustomerKey()
        {
            // Reads the key through the CustomerKey property, which tries LoadKeys when none is
            // held; a key should be set first with SetCustomerKey.
            Logger.Log("Saving encrypted registration keys for customer {0}", CustomerKey.DisplayName);
            // The whole file is replaced on each save.
            Utilities.EnsureFolderCreated(Path.GetDirectoryName(localCustomerKeyFile));
            Utilities.JsonWriteToFile(localCustomerKeyFile, CustomerKey);
            // Resets the shared AgentIdentity.Current once the new key is on disk.
            AgentIdentity.Current = null;
        }

        public bool CheckRegistration(out ErrorMessage errorMessage)
        {
            // errorMessage is never null on return; even on success it still carries the
            // InternalError code, with no user message.
            errorMessage = new ErrorMessage { ErrorCode = "InternalError" };
            if (customerKey == null)
            {
                errorMessage.UserMessage = ErrorMessage_AgentNotRegistered;
                return false;
            }

            Logger.Log("Connecting to the server to check the registered customer {0}", CustomerKey.DisplayName);
            try
            {
                // The channel authenticates with an AgentIdentity built from the held key; any
                // failure of the CheckRegistration call lands in one of the catches below.
                new ChannelManager<IBeaconService>(new Uri(LocalConfig.Current.ServerUrl), new AgentIdentity(customerKey), Channels.GetCachedWebProxyProvider())
                    .GetChannel().CheckRegistration();
                return true;
            }
            catch (WebException ex)
            {
                errorMessage.Status = (int)StatusOf(ex);
                // A 401 from the server is reported as not registered, and other statuses keep the
                // exception text. A WebException with no HTTP response, such as a timeout, gets
                // status 503 through StatusOf.
                errorMessage.UserMessage = StatusOf(ex) == HttpStatusCode.Unauthorized ? ErrorMessage_AgentNotRegistered : ex.Message;
                Logger.LogWarning("[AgentRegistration] {0}", ex.Message);
            }
            catch (Exception e)
            {
                errorMessage.UserMessage = e.Message;
                Logger.LogWarning("[AgentRegistration] {0}", e.Message);
            }

            return false;
        }

        public bool ReportAgent(out ErrorMessage errorMessage)
        {
            // Unlike CheckRegistration, errorMessage stays null on success.
            errorMessage = null;
            if (customerKey == null)
            {
                errorMessage = new ErrorMessage { UserMessage = ErrorMessage_AgentNotRegistered, ErrorCode = "InternalError" };
                return false;
            }

            Logger.Log("Connect to the server to report the agent for customer {0}", CustomerKey.DisplayName);
            try
            {
                AgentStatus.AgentStatus.ReportAgent(throwOnException: true);
                return true;
            }
            catch (WebException ex)
            {
                errorMessage = new ErrorMessage { Status = (int)StatusOf(ex), UserMessage = ex.Message, ExceptionMessage = ex.ToString() };
            }
            catch (Exception ex)
            {
                // Failures that are not web exceptions are reported with status 500.
                errorMessage = new ErrorMessage { Status = (int)HttpStatusCode.InternalServerError, UserMessage = ex.Message, ExceptionMessage = ex.ToString() };
            }
            Logger.LogWarning("[AgentRegistration.ReportAgent] {0}", errorMessage.UserMessage);
            return false;
        }

        /// <summary>
        /// Service errors are logged and swallowed. The returned list may be null or empty, and
        /// errorMessage is non-null exactly in that case.
        /// </summary>
        public static IList<Api> GetPublicApis(out ErrorMessage errorMessage, string eTag = null)
        {
            Logger.Log("Checking for latest public API list");
            IList<Api> apis = null;
            try
            {
                apis = Channels.BeaconService.GetPublicApis();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[AgentRegistration.GetPublicApis] {0}", ex.Message);
            }

            // A null or empty list means no endpoints are available; the error message is set
            // only in that case.
            if (!ValidatePublicApis(apis))
            {
                errorMessage = new ErrorMessage { ErrorCode = "InternalError", UserMessage = ErrorMessage_InternalError };
                Logger.Log("There are no api endpoints available");
            }
            else
            {
                errorMessage = null;
                Logger.Log("There are {0} api endpoint(s)", apis.Count);
            }

            return apis;
        }

        /// <summary>
        /// Called after a successful registration check, where a failed sync must not stop the
        /// default instance from being returned.
        /// </summary>
        public static void SyncPublicApisNoThrow()
        {
            try
            {
                SyncPublicApis();
            }
            catch (Exception ex)
            {
                // no client side reporting is necessary.
                // the server will correct our prior attempt
                // to determine what is ours and requet a 
                // sync which will update the ETag in the call
                Logger.LogWarning("Ignoring public API sync failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from the service call propagate; SyncPublicApisNoThrow is the caller that
        /// absorbs them.
        /// </summary>
        private static void SyncPublicApis()
        {
            Logger.Log("Connect to the server to check for public API changes");
            var newApis = Channels.BeaconService.GetPublicApis();
            // An empty or null list is never stored, so the last non-empty list stays in use.
            if (ValidatePublicApis(newApis))
            {
                LocalConfig.Current.UpdatePublicApis(newApis);
                Logger.Log("Public API have been updated ({0} endpoints)", newApis.Count);
            }
        }

        private static bool ValidatePublicApis(IList<Api> apis)
        {
            // Example: null gives false, an empty list gives false, and a list with one Api gives
            // true.
            return !(apis is null) && apis.Count > 0;
        }

        public bool PingServer()
        {
            return PingServer(out _);
        }

        public bool PingServer(out string errorMessage)
        {
            Logger.Log("Ping the server for the latest connectivity status");
            errorMessage = null;
            try
            {
                // No identity is passed and the held key is not used, so this works on an
                // unregistered agent too.
                new ChannelManager<IBeaconService>(new Uri(LocalConfig.Current.ServerUrl), null, Channels.GetCachedWebProxyProvider()).GetChannel().Ping();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            // Reached only on failure, when the out message holds the exception text.
            Logger.LogError("server connectivity ping error = {0}", errorMessage);

            return false;
        }
        #endregion

        #region properties

        public static string LocalCustomerKeyFile
        {
            get => localCustomerKeyFile;
            // The setter only logs a NotSupportedException; it neither throws nor changes the
            // path.
            set
            {
                Logger.LogError(new NotSupportedException("Setting localCustomerKeyFile path is not supported."), "[AgentRegistration]");
            }
        }

        public bool IsRegistered
        {
            get
            {
                // Reads the field directly, so it never triggers a load from disk; a key with an
                // empty Customer still counts as unregistered.
                return customerKey != null && !string.IsNullOrEmpty(customerKey.Customer);
            }
        }

        public bool HasCustomerSecret
        {
            // Goes through the CustomerKey property, so it may load keys from disk.
            get => !string.IsNullOrEmpty(CustomerKey?.SitePassword);
        }

        private const string ErrorMessage_AgentNotRegistered = "The agent is not registered.";
        private const string ErrorMessage_InternalError = "Internal error.";

        /// <summary>
        /// Uses the HTTP status when the exception carries an HTTP response, and 503 otherwise, for
        /// example on a DNS or connection failure.
        /// </summary>
        private static HttpStatusCode StatusOf(WebException ex) => (ex.Response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.ServiceUnavailable;

        public CustomerKey CustomerKey
        {
            get
            {
                // A failed load logs an error and leaves the value null, so every later read tries
                // the load again.
                if (customerKey == null)
                {
                    LoadKeys();
                }
                return customerKey;
            }

            private set
            {
                customerKey = value;
            }
        }

        public SecurePullPrintIdentity SppIdentity => sppIdentity;

        #endregion

        // Magic (constant): used to identify old version format of the customer key...
        private static byte[] CustomerSecretV1HeaderMagic => new byte[] { 0x50, 0x53, 0x43, 0x31 };
    }
}
