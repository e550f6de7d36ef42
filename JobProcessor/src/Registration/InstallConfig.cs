/*
 * Moves agent registration and server settings between INI-style text files and the shared
 * LocalConfig.Current settings plus an AgentRegistration. WriteInstallConfigFile saves the current
 * registration's keys and connection settings, encrypting the sensitive entries.
 * ReadInstallConfigFile parses the same format back, decrypting those entries with a password
 * obtained for the file's folder, and can persist the result. ReadInstallSetupFile applies a
 * smaller set of setup values onto LocalConfig.Current. Both readers split each line at its first
 * '=' and match the lowercased label, so entry names are case-insensitive.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Registration
{
    public static class InstallConfig
    {
        public const string CustomerSecretFileName = "CustomerSecret.dat";
        public const string InstallConfigFileName = "InstallConfig.ini";
        public const string InstallSetupFileName = "Setup.ini";

        /// <summary>
        /// Evaluated once, when the class's static fields are first initialized, so it follows the
        /// RegistrationPath in effect at that moment.
        /// </summary>
        private static readonly string LocalInstallerFolderFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "InstallationSource.txt");


        /// <summary>
        /// Writes one name=value line. The value goes through string formatting, so a null value
        /// gives an empty right-hand side.
        /// </summary>
        private static void WriteIniEntry(TextWriter writer, string name, object value)
        {
            writer.WriteLine("{0}={1}", name, value);
        }
        /// <summary>
        /// Checks that the customer key, site key, RSA private key and server URL are all present;
        /// any missing one throws InvalidOperationException before the file is opened. It then
        /// overwrites filePath, or InstallConfigFilePath when filePath is null.
        /// </summary>
        public static void WriteInstallConfigFile(AgentRegistration registration, string filePath = null)
        {
            var sppIdentity = registration?.SppIdentity;
            if (registration.CustomerKey == null) throw new InvalidOperationException("CustomerKey not found");
            if (sppIdentity == null || sppIdentity.SiteKey == null || sppIdentity.PrivateRsaKey == null) throw new InvalidOperationException("SecureKey not found");
            if (string.IsNullOrEmpty(LocalConfig.Current.ServerUrl)) throw new InvalidOperationException("ServerUrl not found");

            if (filePath == null)
                filePath = InstallConfigFilePath;

            Utilities.EnsureFolderCreated(Path.GetDirectoryName(filePath));

            using (var writer = new StreamWriter(filePath))
            {
                var customerKey = registration.CustomerKey;
                // Password source handed to every Encrypt call. It returns the customer's site
                // password only when the customer's encryption method is "SitePassword", and null
                // otherwise.
                Func<string> customerSecretEncryptor = () => (customerKey.CustomerSecretsEncryptionMethod == "SitePassword") ? customerKey.SitePassword : null;
                // An empty proxy password is written as an empty entry rather than encrypted.
                // ReadInstallConfigFile turns an empty entry back into an empty string.
                var encryptedProxyPassword = string.IsNullOrEmpty(LocalConfig.Current.ProxyPassword)
                                              ? ""
                                              : SecurityUtil.Encrypt(LocalConfig.Current.ProxyPassword, customerSecretEncryptor);
                // The section header contains no '=', so both readers skip it.
                writer.WriteLine("[InstallConfig]");

                // The consumer credentials, display name and customer id are written as plain
                // text. Only the site key, RSA key, proxy password, customized domain and site
                // password go through Encrypt.
                WriteIniEntry(writer, "ConsumerCredentialsKey", customerKey.ConsumerCredentialsKey);
                WriteIniEntry(writer, "ConsumerCredentialsSecret", customerKey.ConsumerCredentialsSecret);
                WriteIniEntry(writer, "SecurePullPrintSiteKey", SecurityUtil.Encrypt(sppIdentity.SiteKey, customerSecretEncryptor));
                WriteIniEntry(writer, "SecurePullPrintRsaKey", SecurityUtil.Encrypt(sppIdentity.PrivateRsaKey, customerSecretEncryptor));
                WriteIniEntry(writer, "CustomerDisplayName", customerKey.DisplayName);
                WriteIniEntry(writer, "CustomerId", customerKey.Customer);
                WriteIniEntry(writer, "ProxyPassword", encryptedProxyPassword);
                WriteIniEntry(writer, "ProxyUrl", LocalConfig.Current.ProxyUrl != null ? LocalConfig.Current.ProxyUrl.ToString() : "");
                // Booleans are written as lowercase "true"/"false". ReadInstallConfigFile treats
                // only the exact text "true" as set.
                WriteIniEntry(writer, "ProxyBypassEnabled", LocalConfig.Current.ProxyBypassEnabled ? "true" : "false");
                WriteIniEntry(writer, "ProxyUsername", LocalConfig.Current.ProxyUsername ?? "");
                WriteIniEntry(writer, "SecurePrinterName", LocalConfig.Current.SecurePrinterName ?? "");
                WriteIniEntry(writer, "ServerUrl", LocalConfig.Current.ServerUrl);
                WriteIniEntry(writer, "EnforceCertificateValidation", LocalConfig.Current.EnforceCertificateValidation ? "true" : "false");
                // Written as the enum name, which ReadInstallConfigFile turns back into the enum
                // with Enum.Parse.
                WriteIniEntry(writer, "ServerProtocolVersion", LocalConfig.Current.ServerProtocolVersion.ToString());
                WriteIniEntry(writer, "DefaultDataPrivacyRegion", LocalConfig.Current.DefaultDataPrivacyRegion);
                // The optional entries (customized domain, public APIs, site password) are written
                // only when present. The reader keeps its defaults for any entry that is absent.
                if (!string.IsNullOrEmpty(LocalConfig.Current.CustomizedDomain))
                {
                    var encryptedCustomizedDomain = SecurityUtil.Encrypt(LocalConfig.Current.CustomizedDomain, customerSecretEncryptor);
                    WriteIniEntry(writer, "CustomizedDomainEncrypted", encryptedCustomizedDomain);
                }
                if (LocalConfig.Current.PublicApis != null)
                {
                    // Each API becomes Name=Endpoint, joined by '|'; for example, two APIs give
                    // "A=x|B=y". The reader keeps everything after the first '=' on the line, so
                    // the inner '=' signs survive the round trip.
                    var publicApis = string.Join("|", LocalConfig.Current.PublicApis.Select(api => api.Name + "=" + api.Endpoint));
                    WriteIniEntry(writer, "PublicApis", publicApis);
                }
                if (!string.IsNullOrEmpty(customerKey.SitePassword))
                    WriteIniEntry(writer, "SitePassword", SecurityUtil.Encrypt(customerKey.SitePassword, customerSecretEncryptor));
            }
        }

        /// <summary>
        /// Applies a setup file on top of LocalConfig.Current. The UI values are cleared first.
        /// Only entries present with a non-empty value then overwrite a setting, so a blank or
        /// missing entry keeps whatever ClearUiValues left.
        /// </summary>
        public static void ReadInstallSetupFile(string filePath)
        {
            // The second argument lets StreamReader pick the encoding from a byte order mark, so
            // UTF-8 or UTF-16 files with a BOM are read correctly.
            using (StreamReader sr = new StreamReader(filePath, true))
            {
                LocalConfig.Current.ClearUiValues();

                // label strings must be converted to lowercase. ie. "OperatingMode" will be changed to "operatingmode"
                string opMode = "";
                string url = "";
                string bpServerlessUrl = "";
                string domain = "";
                string securePrinterName = "";
                string bpServerlessCopy = "";
                string enforceCertificateValidation = "";
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines without '=', or with '=' as their first character, are skipped
                    // silently. Section headers and blank lines therefore need no special
                    // handling.
                    var pos = line.IndexOf("=");
                    if (pos > 0)
                    {
                        var label = line.Substring(0, pos).Trim().ToLower();
                        var value = line.Substring(pos + 1).Trim();
                        switch (label)
                        {
                            // Reached when the text before '=' is only spaces, as in "  =x". Such
                            // lines are ignored without logging.
                            case "":
                                break;
                            case "operatingmode":
                                {
                                    opMode = value;
                                }
                                break;
                            case "serverurl":
                                {
                                    url = value;
                                }
                                break;
                            case "bpserverlessurl":
                                {
                                    bpServerlessUrl = value;
                                }
                                break;
                            case "domain":
                                {
                                    domain = value;
                                }
                                break;
                            case "secureprintername":
                                {
                                    securePrinterName = value;
                                }
                                break;
                            case "bpserverlesscopy":
                                {
                                    bpServerlessCopy = value;
                                }
                                break;
                            case "enforcecertificatevalidation":
                                {
                                    enforceCertificateValidation = value;
                                }
                                break;
                            // Unknown labels are logged as errors but do not stop the read.
                            default:
                                Logger.LogError("Ignoring unknown line in the Setup.ini file - " + line);
                                break;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(opMode))
                    LocalConfig.Current.OpMode = opMode;
                if (!string.IsNullOrEmpty(url))
                    LocalConfig.Current.ServerUrl = url;
                // The file holds only a base address; the fixed service path is appended to it
                // as-is.
                if (!string.IsNullOrEmpty(bpServerlessUrl))
                    LocalConfig.Current.BpServerlessUrl = bpServerlessUrl + "/eltelix/agentcontroller.svc/garnodorsrapi";
                // These flags are compared case-insensitively, so "TRUE" or "True" set them. Any
                // other text, such as "yes", clears them.
                if (!string.IsNullOrEmpty(enforceCertificateValidation))
                    LocalConfig.Current.EnforceCertificateValidation = enforceCertificateValidation.ToLower() == "true";
                if (!string.IsNullOrEmpty(bpServerlessCopy))
                    LocalConfig.Current.BpServerlessCopy = bpServerlessCopy.ToLower() == "true";
                if (!string.IsNullOrEmpty(domain) )
                    LocalConfig.Current.CustomizedDomain = domain;
                // Every double or single quote is removed, not just the surrounding ones. For
                // example, "Floor 2" with quotes becomes Floor 2, and Shop's Printer becomes Shops
                // Printer.
                if (!string.IsNullOrEmpty(securePrinterName))
                {
                    // Users can wrap the printer name in quotes for readability, we don't want to keep them in the reg.
                    securePrinterName = System.Text.RegularExpressions.Regex.Replace(securePrinterName, @"[\""\']", "").Trim();
                    LocalConfig.Current.SecurePrinterName = securePrinterName;
                }
            }
        }

        /// <summary>
        /// Parses an install config file into a new AgentRegistration and into LocalConfig.Current.
        /// The decryption password comes from CustomerSecretsEncryption.ReadInstallationPassword
        /// for the folder that holds the file. Settings are applied to LocalConfig.Current in
        /// memory whatever saveAll is; saveAll only decides whether server details and keys are
        /// also persisted.
        /// </summary>
        public static void ReadInstallConfigFile(string filePath, bool saveAll, out AgentRegistration registration)
        {
            var installationPath = Path.GetDirectoryName(filePath);
            var decryptPassword = CustomerSecretsEncryption.ReadInstallationPassword(installationPath);
            registration = new AgentRegistration();
            using (StreamReader sr = new StreamReader(filePath, true))
            {
                String line;
                // label strings must be converted to lowercase. ie. "ServerUrl" will be changed to "serverurl"
                string url = "";
                string proxyUrl = "";
                // Defaults cover absent entries. Proxy bypass and certificate validation start as
                // "false" and the protocol version as "V1". The site password starts as null
                // rather than empty, so an absent SitePassword line leaves the customer key's
                // SitePassword null.
                string proxyBypass = "false";
                string securePrinterName = "";
                string proxyUserName = "";
                string proxyPassword = "";
                string consumerCredsKey = "";
                string consumerCredsSecret = "";
                string customerId = "";
                string customerName = "";
                string spSitePassword = "";
                string spSitePwd = null;
                string spRsaKey = "";
                string enforceCertificateValidation = "false";
                string serverProtocolVersion = "V1";
                string publicApis = "";
                string customizedDomainEncrypted = "";
                string defaultDataPrivacyRegion = "";
                string customerSecretEncryptionMethod = null;
                // Every Decrypt call receives this same password source, which returns the
                // password read for the installation folder.
                Func<string> defaultDecryptPassword = () => decryptPassword;
                while ((line = sr.ReadLine()) != null)
                {
                    // The line is split at the first '=' only, so values containing '=' keep them.
                    // For example, "PublicApis=A=x|B=y" yields the label publicapis and the value
                    // A=x|B=y.
                    var pos = line.IndexOf("=");
                    if (pos > 0)
                    {
                        var label = line.Substring(0, pos).Trim().ToLower();
                        var value = line.Substring(pos + 1).Trim();                        
                        switch (label)
                        {
                            case "":
                                break;
                            case "serverurl":
                                url = value;
                                break;
                            case "enforcecertificatevalidation":
                                enforceCertificateValidation = value;
                                break;
                            case "serverprotocolversion":
                                serverProtocolVersion = value;
                                break;
                            case "proxyurl":
                                proxyUrl = value;
                                break;
                            case "proxybypassenabled":
                                proxyBypass = value;
                                break;
                            case "proxyusername":
                                proxyUserName = value;
                                break;
                            case "proxypassword":
                                // Encrypted entries are decrypted as each line is read, before the
                                // required-entry check.
                                // WriteInstallConfigFile writes an empty entry when there is no password.
                                proxyPassword = string.IsNullOrEmpty(value) ? "" : SecurityUtil.Decrypt(value, defaultDecryptPassword);
                                break;
                            case "secureprintername":
                                // Users can wrap the printer name in quotes for readability, we don't want to keep them in the reg.
                                securePrinterName = System.Text.RegularExpressions.Regex.Replace(value, @"[\""\']", "").Trim();
                                break;
                            case "customerid":
                                customerId = value;
                                break;
                            case "customerdisplayname":
                                customerName = value;
                                break;
                            case "consumercredentialskey":
                                consumerCredsKey = value;
                                break;
                            case "consumercredentialssecret":
                                consumerCredsSecret = value;
                                break;
                            case "securepullprintsitekey":
                                spSitePassword = SecurityUtil.Decrypt(value, defaultDecryptPassword);
                                break;
                            case "securepullprintrsakey":
                                spRsaKey = SecurityUtil.Decrypt(value, defaultDecryptPassword);
                                // The encryption method is read from the RSA key's encrypted text.
                                // It becomes the customer key's CustomerSecretsEncryptionMethod,
                                // which WriteInstallConfigFile later uses to choose its password
                                // source.
                                customerSecretEncryptionMethod = SecurityUtil.GetEncryptionMethod(value);
                                break;
                            case "publicapis":
                                publicApis = value;
                                break;
                            case "sitepassword":
                                // Unlike the other encrypted entries, the site password is
                                // decrypted with isReversible set.
                                spSitePwd = SecurityUtil.Decrypt(value, defaultDecryptPassword, isReversible: true);
                                break;
                            case "customizeddomainencrypted":
                                customizedDomainEncrypted = SecurityUtil.Decrypt(value, defaultDecryptPassword);
                                break;
                            case "defaultdataprivacyregion":
                                defaultDataPrivacyRegion = value;
                                break;
                            default:
                                Logger.LogError("Ignoring unknown line in the InstallConfig.ini file - {0}", line);
                                break;
                        }
                    }
                }

                // Only the server URL, both consumer credentials and the customer id are required.
                // Every other entry falls back to its default.
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(consumerCredsKey) || string.IsNullOrEmpty(consumerCredsSecret) ||
								    string.IsNullOrEmpty(customerId))
                {
                    throw new ApplicationException("The Configuration file does not contain all the expected entries.");
                }

                // A non-empty proxy URL must be absolute, or the Uri constructor throws before any
                // LocalConfig.Current setting has been changed by this method.
                LocalConfig.Current.ProxyUrl = proxyUrl == "" ? null : new Uri(proxyUrl);
                // Unlike in ReadInstallSetupFile, these comparisons are case-sensitive: only
                // lowercase "true" enables the flag, which matches what WriteInstallConfigFile
                // writes.
                LocalConfig.Current.ProxyBypassEnabled = proxyBypass == "true";
                LocalConfig.Current.ProxyUsername = proxyUserName;
                LocalConfig.Current.ProxyPassword = proxyPassword;

                // The vbscript install sets this key, overriding whatever was set by the server.
                if (!string.IsNullOrEmpty(securePrinterName))
                    LocalConfig.Current.SecurePrinterName = securePrinterName;

                LocalConfig.Current.ServerUrl = url;
                LocalConfig.Current.EnforceCertificateValidation = enforceCertificateValidation == "true";
                // Enum.Parse is case-sensitive here and throws for a name the enum lacks. By then,
                // the proxy and server settings above have already been applied.
                LocalConfig.Current.ServerProtocolVersion = (CommunicationProtocolVersion)Enum.Parse(typeof(CommunicationProtocolVersion), serverProtocolVersion);
                // An absent PublicApis entry leaves an empty string, which Split turns into a
                // single empty element passed to ParsePublicApis.
                LocalConfig.Current.PublicApis = LocalConfig.ParsePublicApis(publicApis.Split('|'));
                // This is assigned even when the entry was absent. A file without
                // CustomizedDomainEncrypted therefore sets the customized domain to an empty
                // string, and the privacy region below behaves the same way.
                LocalConfig.Current.CustomizedDomain = customizedDomainEncrypted;
                LocalConfig.Current.DefaultDataPrivacyRegion = defaultDataPrivacyRegion;

                // The customer key must be set before the secure key, because the machine id below
                // is derived from registration.CustomerKey. IsRegistered starts false for every
                // key read from a file.
                registration.SetCustomerKey(new CustomerKey
                {
                    ConsumerCredentialsKey = consumerCredsKey,
                    ConsumerCredentialsSecret = consumerCredsSecret,
                    Customer = customerId,
                    DisplayName = customerName,
                    SitePassword = spSitePwd,
                    IsRegistered = false,
                    CustomerSecretsEncryptionMethod = customerSecretEncryptionMethod
                });

                registration.SppIdentity.SetSecureKey(new SecureKey
                {
                    CustomerId = customerId,
                    MachineId = new AgentIdentity(registration.CustomerKey).AgentId,
                    SiteKey = spSitePassword,
                    PrivateRsaKey = spRsaKey,
                });

                // Without saveAll, the registration exists only in memory, and this method does
                // not persist the LocalConfig.Current changes.
                if (saveAll)
                {
                    LocalConfig.Current.SaveServerDetails();
                    registration.SaveKeys();
                }
            }
        }

        public static bool HaveInstallConfigFile => File.Exists(InstallConfigFilePath);

        /// <summary>
        /// Recomputed on each access from the current DeploymentPath, as is HaveInstallConfigFile.
        /// </summary>
        public static string InstallConfigFilePath => Path.Combine(LocalConfig.Current.DeploymentPath, InstallConfigFileName);

	    /// <summary>
	    /// Read at most once, on the first use of InstallationSourcePath. Later changes to the file
	    /// are not seen, and a file missing at that moment gives null for the life of the process.
	    /// </summary>
	    private static readonly Lazy<string> _installationSourcePath = new Lazy<string>(GetInstallationSourcePath);

	    private static string GetInstallationSourcePath()
	    {
		    if (!File.Exists(LocalInstallerFolderFile)) return null;

		    return File.ReadAllText(LocalInstallerFolderFile).Trim().Trim();
	    }

        public static string InstallationSourcePath => _installationSourcePath.Value;
    }
}
