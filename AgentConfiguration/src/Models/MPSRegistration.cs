using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using Newtonsoft.Json;
using System.Reflection;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using Logger = ElteLix.ManagedPrintServices.Client.Agent.Common.Logging.Logger;
using System.Linq;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Models
{
    /// <summary>
    /// Holds the registration code and customer keys passed to Register. They come either from the
    /// existing registration or from the initial setup file.
    /// </summary>
    internal sealed class MPSRegistration
    {
        readonly AgentRegistration registerer = new AgentRegistration();

        public string RegistrationCode { get; private set; }

        public CustomerKeys CustomerKeys { get; private set; }

        #region "Wrappers for AgentRegistration (Agent Common) services:"
        public bool IsRegistered
        {
            get { return registerer.IsRegistered; }
        }

        public string CustomerName
        {
            get { return registerer.CustomerName; }
        }

        public string CustomerId
        {
            get { return registerer.CustomerId; }
        }

        public string AgentGuid
        {
            get { return registerer.AgentGuid; }
        }

        public bool IsBlueprint
        {
            get { return registerer.IsBlueprint;}
        }

        public bool InitialSetupFileExists
        {
            get { return HasInitialSetupFile(); }
        }

        internal AgentRegistration AgentRegistration
        {
            get { return registerer; }
        }
        #endregion

        public void LaunchAutomaticScan()
        {
            // If the entry assembly location is unavailable, GetDirectoryName yields null. The
            // path then falls back to the bare file name, resolved against the working directory.
            Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? "" ,"AgentDiscovery.exe"), "/autoscan");
        }
        public void PrepareForRegistration()
        {
            registerer.PrepareForRegistration();

            // if we are registered and not planning to re-register (i.e. overwrite CustomerKeys with the updated ones)
            // then we need to store existing registration code and customer keys so the rest of the code can use it,
            // without having to worry they are null.
            if (IsRegistered && !HasInitialSetupFile())
            {
                RegistrationCode = registerer.RegistrationCode;
                CustomerKeys = registerer.CustomerKeys;
            }
        }

        /// <summary>
        /// Register throws on failure, so keys, registration and file removal happen only after
        /// success. The setup file is removed last, so a failed attempt can retry with it.
        /// </summary>
        public void Register()
        {
            // Throws if registration fails:
            registerer.Register(RegistrationCode, CustomerKeys);

            // Essentially, every time we just change/update the registration code and/or customer keys we need save them:
            registerer.SaveCustomerKeys();

            // save registration code, customer name, customer ID (even app a version):
            registerer.SaveRegistration();

            // CustomerSecret has served its purpose by this point (has been successfully used). Remove it.
            RemoveInitialSetupFile_NoThrow();
        }

        /// <summary>
        /// Waits at most one minute and only logs a timeout. The caller continues either way.
        /// </summary>
        public static void WaitForServiceInitialization()
        {
            // If we are really in "before" mode (customer installed network location without configuring Agent first)
            // then this service was not yet initialized/finished when we try to configure it. So wait for it to become ready.

            using (EventWaitHandle serviceInitializedEvent = Utility.CreateSecuredEvent("Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-ServiceInitializedEvent", out bool created))
            {
                // Make sure we aren't waiting for an event that the service hasn't created for some reason.
                if (!created)
                {
                    // Wait maximum of a minute.
                    if (!serviceInitializedEvent.WaitOne(TimeSpan.FromMinutes(1)))
                    {
                        Logger.Log("[MPSRegistration.WaitForServiceInitialization] Timed out. Service is not yet fully initialized.");
                    }
                }
            }
        }

        #region Registration Attempt Procedures
        /// <summary>
        /// The expected location of the initial setup customer keys file:
        /// </summary>
        private string GetInitialSetupCredentialsPath()
        {
            return Path.Combine(AgentConfiguration.Instance.Product.RegistrationPath,"CustomerSecret.dat");
        }

        private string GetInitialSetupInstallationSourceFile()
        {
            return Path.Combine(AgentConfiguration.Instance.Product.RegistrationPath, "InstallationSource.txt");
        }

        /// <summary>
        /// Any exception during the existence check counts as no file.
        /// </summary>
        private bool HasInitialSetupFile()
        {
            try
            {
                return File.Exists(GetInitialSetupCredentialsPath());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds and loads the registration code and customer keys from the initial setup customer key file
        /// as created offline via the initialsetup file generator.
        /// Returns the outcome of the attempt.
        /// </summary>
        public InitialSetupCredentialsLoadResult TryLoadInitialSetupCredentials(string setupPasswordFile = null)
        {
            // Reload path - so we check for replacements mid-session.
            string initialSetupPath = GetInitialSetupCredentialsPath();
            // A missing file returns NotFound and leaves RegistrationCode and CustomerKeys
            // untouched.
            if (File.Exists(initialSetupPath))
            {
                byte[] fileContent = File.ReadAllBytes(initialSetupPath);
                // The format is detected from the file contents. A password is only looked up for
                // the newer format.
                bool isNewFormat = AgentRegistration.IsCustomerSecretV1Encrypted(fileContent);
                string initialSetupPassword = isNewFormat 
                    ? ReadInitialSetupPassword(setupPasswordFile) 
                    : null;

                InitialSetupCredentials credentials;
                if (isNewFormat)
                {
                    // Returns PasswordNeeded without deleting the file, so a later call can supply
                    // a password file.
                    if (string.IsNullOrEmpty(initialSetupPassword))
                    {
                        Logger.Log("[MPSRegistration.TryLoadInitialSetupCredentials] Password needed to decrypt CustomerSecret.");
                        return InitialSetupCredentialsLoadResult.PasswordNeeded;
                    }

                    // Any decryption or deserialization failure maps to PasswordFailed. The legacy
                    // branch has no catch, so its failures propagate to the caller.
                    try
                    {
                        credentials = DecryptInitialSetupCredentials(initialSetupPassword, fileContent);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("[MPSRegistration.TryLoadInitialSetupCredentials] Failed to decrypt CustomerSecret. {0}", ex.Message);
                        return InitialSetupCredentialsLoadResult.PasswordFailed;
                    }
                }
                else
                {
                    credentials = DecryptLegacyInitialSetupCredentials(fileContent);
                }

                RegistrationCode = credentials.RegistrationCode;
                // Only the private key comes from the file; PublicKey is left empty.
                CustomerKeys = new CustomerKeys
                {
                    SiteKey = credentials.SiteKey,
                    PrivateKey = credentials.RsaKey,
                    PublicKey = "",
                    SitePassword = credentials.SitePassword
                };

                Logger.Log("[MPSRegistration.TryLoadInitialSetupCredentials] Initial setup credential loaded. Customer:{0}, Registration Code:{1}", credentials.CustomerName, RegistrationCode);

                return InitialSetupCredentialsLoadResult.Loaded;
            }
            // Initial setup file should delete itself after it registers the agent automatically (the file,
            // not agent - file deleted after using it to register agent)
            // Also, not every setup is using the deploy procedure... (which runs this applet with /register switch)
            Logger.Log("[MPSRegistration.TryLoadInitialSetupCredentials] Initial setup credential not found: '{0}'", initialSetupPath);
            return InitialSetupCredentialsLoadResult.NotFound;
        }

        private string ReadInitialSetupPassword(string setupPasswordFile = null)
        {
            // Without an explicit file, InstallationSource.txt holds a directory path. The key
            // file is looked for in that directory, then in its parent, and the first existing one
            // wins. A missing source file or directory returns null, which leads to
            // PasswordNeeded.
            if (string.IsNullOrEmpty(setupPasswordFile))
            {
                string sourceFile = GetInitialSetupInstallationSourceFile();
                if (!File.Exists(sourceFile))
                    return null;

                string sourcePath = File.ReadAllText(sourceFile).Trim();
                if (!Directory.Exists(sourcePath))
                    return null;

                var possibilities = new[]
                {
                    Path.Combine(sourcePath, "SiteEncryptionKey.txt"),
                    Path.Combine(sourcePath, "..", "SiteEncryptionKey.txt"),
                };

                setupPasswordFile = possibilities.FirstOrDefault(File.Exists);
            }

            // Trimmed so a trailing newline or spaces in the file are not taken as part of the
            // password.
            return setupPasswordFile != null
                ? File.ReadAllText(setupPasswordFile).Trim()
                : null;
        }

        /// <summary>
        /// Removes the initial setup credentials file - pretty much after we used it to automatically register, no longer necessary.
        /// </summary>
        private void RemoveInitialSetupFile_NoThrow()
        {
            // If the first delete throws, the second is skipped. Errors are only logged, so
            // registration still counts as successful.
            try
            {
                File.Delete(GetInitialSetupCredentialsPath());
                File.Delete(GetInitialSetupInstallationSourceFile());
            }
            catch (Exception e)
            {
                Logger.LogError("[MPSRegistration.RemoveInitialSetupFile_NoThrow] Exception: '{0}'", e.Message);
            }
        }

        /// <summary>
        /// Decrypts and deserializes InitialSetupCredentials files.
        /// Throws if fails!
        /// </summary>
        internal static InitialSetupCredentials DecryptLegacyInitialSetupCredentials(byte[] bytes)
        {
            // The legacy format needs no password. Decryption or JSON errors are thrown to the
            // caller.
            byte[] unprotectedBytes = AgentRegistration.DecryptLegacyMPSCustomerSecret(bytes);
            return JsonConvert.DeserializeObject<InitialSetupCredentials>(Encoding.UTF8.GetString(unprotectedBytes));
        }

        internal static InitialSetupCredentials DecryptInitialSetupCredentials(string password, byte[] bytes)
        {
            byte[] unprotectedBytes = AgentRegistration.DecryptMPSCustomerSecretV1(password, bytes);
            return JsonConvert.DeserializeObject<InitialSetupCredentials>(Encoding.UTF8.GetString(unprotectedBytes));
        }
        #endregion
    }

    // This is the format/model of the initial setup credential files:
    internal sealed class InitialSetupCredentials
    {
        /// <summary>
        /// Filled by Newtonsoft.Json from the decrypted file contents, so property names must match
        /// the JSON keys. CustomerId and CustomerName are not used for registration here.
        /// </summary>
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string RegistrationCode { get; set; }
        public string SiteKey { get; set; }
        public string RsaKey { get; set; }
        public string SitePassword { get; set; }
    }
}
