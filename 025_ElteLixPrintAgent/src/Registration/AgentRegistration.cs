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
using AMS = ElteLix.AssetManagement.Shared;
using ElteLix.Electron.Library.Windows;
using ElteLix.Electron.Library.Shared.Exceptions;
using ElteLix.Electron.Library.Shared.Models;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;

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

        private static AgentRegistration defaultAgentRegistration;

        private CustomerKey customerKey;
        private SecurePullPrintIdentity sppIdentity = new SecurePullPrintIdentity();

        public AgentRegistration()
        {
        }

        #region constants

        // Constant strings
        private static string localCustomerKeyFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "CustomerKey.bin");
        private static string localCustomerSecretFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, InstallConfig.CustomerSecretFileName);
        private static string localSetupIniFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, InstallConfig.InstallSetupFileName);

        #endregion

        #region public member functions - static

        public static AgentRegistration GetDefaultAgentRegistration()
        {
            // The instance is created once and cached even when loading or the registration check
            // fails, so later calls never retry LoadKeys and keep returning null.
            if (defaultAgentRegistration == null)
            {
                defaultAgentRegistration = new AgentRegistration();
                if (defaultAgentRegistration.LoadKeys())
                {
                    // The public API cache and device list are only initialized after the server
                    // accepts the registration; a rejected key still stays loaded in the cached
                    // instance.
                    if (defaultAgentRegistration.CheckRegistration(out var errorMessage))
                    {
                        PublicApiSynchronizer.Initialize(defaultAgentRegistration.CustomerKey.CustomerId);
                        CustomerDevices.Initialize(defaultAgentRegistration.CustomerKey.CustomerId);
                    }
                }
                else
                {
                    // Only reached when LoadKeys fails, so install config and setup files are read
                    // only on an unregistered machine.
                    if (InstallConfig.HaveInstallConfigFile)
                    {
                        InstallConfig.ReadInstallConfigFile(InstallConfig.InstallConfigFilePath, true, out defaultAgentRegistration);
                        InstallConfig.ReadInstallSetupFile(localSetupIniFile);
                    }
                }
            }
            // Only a registration with a non-empty CustomerId is handed out; when no key file
            // exists the install config is read into the cached instance, but callers still get
            // null until keys are set and saved.
            return (defaultAgentRegistration?.IsRegistered == true) ? defaultAgentRegistration : null;
        }

        public static string GetDefaultCustomer()
        {
            var defaultAgentRegistration = GetDefaultAgentRegistration();
            // A fixed placeholder customer name lets callers log or key data without checking for
            // null.
            return defaultAgentRegistration == null ? "UnregisteredCustomer" : defaultAgentRegistration.CustomerKey.CustomerId;
        }
        #endregion

        #region public member functions

        public void SetCustomerKey(CustomerKey customerKey)
        {
            this.customerKey = customerKey;
        }

        public void Register()
        {
            SaveKeys();
        }

        public bool LoadKeys()
        {
            try
            {
                if (!File.Exists(localCustomerKeyFile))
                {
                    // Thrown only so the catch below reports a missing file the same way as any
                    // other load failure and clears the key.
                    throw new FileNotFoundException(string.Format("customer key file \"{0}\" is missing", localCustomerKeyFile), localCustomerKeyFile);
                }

                return LoadLocalEncryptedCustomerKey();
            }
            catch (Exception ex)
            {
                Utilities.ReportException(ex, true);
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
            // A key already set by SetCustomerKey or an earlier load wins over the file, so the
            // file is not read again.
            if (customerKey != null)
            {
                return true;
            }

            byte[] encrypted = null;
            try
            {
                encrypted = File.ReadAllBytes(localCustomerKeyFile);
                var records = SecureStorage.DecryptEncodedRecords(encrypted);
                // The decrypted record holds newline-separated entries; blank lines are dropped
                // before they are parsed.
                var key = records[SecureStorage.Key].Split('\n');
                // String.Split always returns at least one element, so this branch is taken for
                // every record that decrypted.
                if (key.Length > 0)
                {
                    var keys = PersistentObjectUtils.ParseConfigurationEntries(key.Where(x => !string.IsNullOrEmpty(x)));
                    // TryGetValue leaves a missing entry null, so a record without CustomerId
                    // still loads but IsRegistered then reports false.
                    keys.TryGetValue("CustomerId", out var customerId);
                    keys.TryGetValue("PublicKey", out var publicKey);
                    keys.TryGetValue("PrivateKey", out var privateKey);
                    keys.TryGetValue("SiteKey", out var siteKey);
                    keys.TryGetValue("CustomerName", out var customerName);

                    SetCustomerKey(new CustomerKey
                    {
                        CustomerId = customerId,
                        Name = customerName,
                        PublicKey = publicKey,
                        PrivateKey = privateKey,
                        SiteKey = siteKey
                    });
                    Trace.Out("Loaded registration keys for customer {0}", CustomerKey.Name);
                }

                return true;
            }
            catch (Exception ex)
            {
                Utilities.ReportException(new BrandedExceptions(ex, Resources.Message_EncryptedKeyLoadFailed), true);
                customerKey = null;
                return false;
            }
        }

        private void SaveLocalEncryptedCustomerKey()
        {
            // Entry names come from nameof on CustomerKey so they match the names read back in
            // LoadLocalEncryptedCustomerKey; CustomerKey.Name is stored as "Name" but read back as
            // "CustomerName".
            var configEntries = new Dictionary<string, string>
            {
                {nameof(CustomerKey.CustomerId), CustomerKey.CustomerId},
                {nameof(CustomerKey.PublicKey), CustomerKey.PublicKey},
                {nameof(CustomerKey.PrivateKey), CustomerKey.PrivateKey},
                {nameof(CustomerKey.SiteKey), CustomerKey.SiteKey},
                {nameof(CustomerKey.Name), CustomerKey.Name}
            };

            var entry = PersistentObjectUtils.BuildConfigurationEntries(configEntries);
            var encrypted = SecureStorage.EncryptRecord(SecureStorage.Key, entry);

            Trace.Out("Saving encrypted registration keys for customer {0}", CustomerKey.Name);
            // The whole file is replaced on each save, so every field must be present in
            // configEntries to survive.
            File.WriteAllBytes(localCustomerKeyFile, encrypted);
        }

        public bool CheckRegistration(out ErrorMessage errorMessage)
        {
            // The error code is set up front and only the text varies with the failure path.
            errorMessage = new ErrorMessage {DescriptionCode = ErrorCode.InternalError};
            if (customerKey == null)
            {
                errorMessage.DescriptionText = Resources.ErrorMessage_AgentNotRegistered;
                return false;
            }

            Trace.Out("Connecting to MPS to check the registered customer {0}", CustomerKey.Name);
            try
            {
                var restClient = new RestClient(RestClient.EndpointSecurity.Standard);
                var uri = CustomerUrlBuilder.GetUrl();

                try
                {
                    var responseString = restClient.Get(uri, null, null, out _);
                    // An empty response body falls through to return false with only the
                    // InternalError code and no description text.
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        return true;
                    }
                }
                catch (WebServiceException ex)
                {
                    if (ex.HttpStatusCode.Value == HttpStatusCode.Unauthorized)
                    {
                        errorMessage.DescriptionText = Resources.ErrorMessage_AgentNotRegistered;
                    }
                    else
                    {
                        errorMessage.DescriptionText = ex.GetMessage() ?? Resources.ErrorMessage_InternalError;
                        // A fingerprint authentication failure is reported to the user the same as
                        // an unregistered agent.
                        if (errorMessage.DescriptionText == Resources.Message_Auth_Fingerprint_Issue)
                        {
                            errorMessage.DescriptionText = Resources.ErrorMessage_AgentNotRegistered;
                        }
                    }

                    Utilities.ReportException(ex, false);
                }
            }
            catch (Exception e)
            {
                errorMessage.DescriptionText = Resources.ErrorMessage_InternalError;
                Utilities.ReportException(e, false);
            }

            return false;
        }

        public bool ReportAgent(out ErrorMessage errorMessage)
        {
            if (customerKey == null)
            {
                errorMessage = new ErrorMessage
                {
                    DescriptionText = Resources.ErrorMessage_AgentNotRegistered,
                    DescriptionCode = ErrorCode.InternalError
                };
                return false;
            }

            var reportPath = Utilities.PathCombine(LocalConfig.Current.UserFolder, "ReportAgent");

            Trace.Out("Connect to MPS to report the agent for customer {0}", CustomerKey.Name);
            var restClient = new RestClient(RestClient.EndpointSecurity.Standard);
            var uri = AgentUrlBuilder.GetUrl();

            // Stays null on success; each catch below fills it with the HTTP status the exception
            // maps to.
            errorMessage = null;
            var jsonSerializer = new DataContractJsonSerializer(typeof(Agent));
            try
            {
                using (var stream = new MemoryStream())
                {
                    jsonSerializer.WriteObject(stream, CreateAgent());

                    const string eTag = "agent";
                    var responseString = restClient.Post(uri, null, stream.ToArray(), eTag, out _);
                    // The response folder is deleted and recreated, so only the latest agent
                    // response is kept on disk.
                    if (MPS.Common.WriteAgentResponseFile)
                    {
                        // use remove for now
                        Utilities.SafeDelete(reportPath);
                        Utilities.CreatePath(reportPath);
                        try
                        {
                            // save response file to disk
                            File.WriteAllText(Path.Combine(reportPath, MPS.Common.AgentResponseFileName), responseString);
                        }
                        catch (Exception ex)
                        {
                            // A failure to save the response file is reported but does not turn a
                            // successful post into a failure.
                            Utilities.ReportException(ex, false);
                        }
                    }
                }

                return true;
            }
            catch (OperationCanceledException ex)
            {
                errorMessage = GetMpsErrorMessage(ex, HttpStatusCode.GatewayTimeout);
            }
            catch (UnauthorizedAccessException ex)
            {
                errorMessage = GetMpsErrorMessage(ex, HttpStatusCode.Unauthorized);
            }
            catch (WebException ex)
            {
                errorMessage = GetMpsErrorMessage(ex, ex.GetHttpStatusCode());
            }
            catch (Exception ex)
            {
                errorMessage = GetMpsErrorMessage(ex, HttpStatusCode.InternalServerError);
            }

            return false;
        }

        public static IList<Api> GetPublicApis(out ErrorMessage errorMessage, string eTag = null)
        {
            Trace.Out("Checking for latest public API list");

            var customer = CustomerUrlBuilder.CustomerId;
            var apis = ApiCache.GetApis(customer, eTag);
            // A null list means no endpoints are cached for this customer; the error message is
            // set only in that case.
            if (apis is null)
            {
                errorMessage = new ErrorMessage
                {
                    DescriptionCode = ErrorCode.InternalError,
                    DescriptionText = Resources.ErrorMessage_InternalError
                };
                Trace.Out("There are no api endpoints available");
            }
            else
            {
                errorMessage = null;
                Trace.Out("There are {0} api endpoint(s)", apis.Count);
            }

            return apis;
        }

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
                Utilities.LogWarning("Ignoring public API sync failure: " + ex.Message);
            }
        }

        private static void SyncPublicApis()
        {
            var apis = ApiCache.GetApis(CustomerUrlBuilder.CustomerId);
            // The ETag is computed from the cached list, so an unchanged list lets the server
            // reply with an empty body.
            var eTag = apis is null ? null : CalculateETag(apis);

            var customer = CustomerUrlBuilder.CustomerId;
            Trace.Out("Connect to MPS to check for public API changes");
            var restClient = new RestClient(RestClient.EndpointSecurity.Standard);
            var uri = GetPublicApisUrl();

#pragma warning disable CA2234 // Pass system uri objects instead of strings
            uri += $"?customer={WebUtility.UrlEncode(customer)}";
#pragma warning restore CA2234 // Pass system uri objects instead of strings

            const string defaultEtag = "public-api-sync";
            // With no cached list a fixed tag is sent in place of the computed one; the ETag the
            // server returns is what gets stored with a new list.
            var responseString = restClient.Get(uri, null, null, out var responseETag, eTag ?? defaultEtag);
            if (!string.IsNullOrEmpty(responseString))
            {
                Trace.Out("Public API changes are available for {0}; updating now...", customer);

                var jsonSerializer = new DataContractJsonSerializer(typeof(Api[]));
                var dataStream = new MemoryStream(Encoding.UTF8.GetBytes(responseString));
                if (jsonSerializer.ReadObject(dataStream) is Api[] jsonApis)
                {
                    var newApis = new Collection<Api>(jsonApis);
                    // An empty or null list is never cached, so the last non-empty list stays in
                    // use.
                    if (ValidatePublicApis(newApis))
                    {
                        ApiCache.SetApis(CustomerUrlBuilder.CustomerId, newApis, responseETag);
                        Trace.Out("Public API have been updated and is now version {0} of the API list", responseETag);
                        return;
                    }
                }
                else
                {
                    Utilities.LogError($"Ignoring public API list update due to invalid result {responseString}");
                }
            }

            // Also reached when a parsed list is empty, so that case is traced as up to date.
            Trace.Out("Public API list is up to date with version {0}", responseETag);
        }

        /// <summary>
        /// Folds each name and endpoint into a running hash, so both the order and the content of
        /// the list change the result; an empty list gives null.
        /// </summary>
        private static string CalculateETag(IList<Api> apis)
        {
            var eTag = default(string);
            foreach (var api in apis)
            {
                eTag = Utilities.ComputeUniqueHash(api.Name, api.Endpoint, eTag);
            }
            return eTag;
        }

        private static bool ValidatePublicApis(IList<Api> apis)
        {
            return !(apis is null) && apis.Count > 0;
        }

        public bool PingServer()
        {
            return PingServer(out _);
        }

        public bool PingServer(out string errorMessage)
        {
            var restClient = new RestClient(RestClient.EndpointSecurity.Standard);
            var uri = PingUrlBuilder.GetUrl();

            Trace.Out("Ping MPS for the latest connectivity status");
            errorMessage = null;
            try
            {
                var responseString = restClient.Get(uri);
                return !string.IsNullOrEmpty(responseString);
            }
            catch (OperationCanceledException ex)
            {
                errorMessage = Utilities.FormatExceptionErrorMessage(ex);
            }
            catch (WebServiceException ex)
            {
                errorMessage = Utilities.FormatExceptionErrorMessage(ex);
            }
            catch (Exception ex)
            {
                errorMessage = Utilities.FormatExceptionErrorMessage(ex);
            }

            Utilities.LogError("server connectivity ping error = {0}", errorMessage);

            return false;
        }
        #endregion

        #region properties

        public static string LocalCustomerKeyFile
        {
            get => localCustomerKeyFile;
            set
            {
                // The setter never changes the path; it only reports NotSupportedException.
                Utilities.ReportException(new NotSupportedException(new MultilingualString("Setting localCustomerKeyFile path is not supported.")), true);
            }
        }

        public bool IsRegistered
        {
            get
            {
                return customerKey != null && !string.IsNullOrEmpty(customerKey.CustomerId);
            }
        }

        public bool HasCustomerSecret
        {
            get => !string.IsNullOrEmpty(CustomerKey?.SiteKey);
        }

        private static ErrorMessage GetMpsErrorMessage(Exception ex, HttpStatusCode httpStatusCode)
        {
            var message = CreateErrorMessage(ex.Message, ex.Message, httpStatusCode);
            // When the exception message gives no usable description, or the description is
            // "test", the raw message is formatted as JSON and parsed again for the server's text.
            if ((string.IsNullOrEmpty(message.DescriptionText) ||
                 string.Equals(message.DescriptionText, "test", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(message.Message))
            {
                var messageJson = Utilities.FormatJson(message.Message);
                var mpsMessage = CreateErrorMessage(ex.Message, messageJson, httpStatusCode);
                message.DescriptionText = mpsMessage.DescriptionText;
            }

            Utilities.ReportException(ex, false);
            return message;
        }

        public CustomerKey CustomerKey
        {
            get
            {
                // Reading this property can hit the disk and report an exception when no key is
                // loaded, and may still return null.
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
