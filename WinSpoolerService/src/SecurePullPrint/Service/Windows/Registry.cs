/*
 * Reads the print agent's machine-wide settings from the 32-bit view of HKLM once, in the
 * constructor, and exposes them as read-only properties. Reload is empty, so those properties keep
 * the values seen at construction. The other methods go to the registry on every call: they check
 * the HTTP-printing policy and the IPP provider, write the port-monitor TCP port, and read or
 * write a stored users locale. In serverless mode the constructor replaces any configured API map
 * with one built from a single URL. The policy, IPP and locale methods log read failures and
 * answer false or null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace SecurePullPrint.Service.Windows
{
    public class Registry : IRegistry
    {
        public string BlueprintMachineGuid { get; }
        public bool IsBlueprintServerlessMode { get; }
        public bool IsBlueprintServerlessCopyMode { get; }
        public bool IsPrintServer { get; }
        public int SettingsUpdateFrequencyOverrideMins { get; }
        public int OfflineModeCacheTimeoutOverrideSecs { get; }
        public Dictionary<string, string> PublicApis { get; }
        public bool EnforceCertificateValidation { get; }

        public string SecurePrinterName { get; }
        public bool ProxyBypassEnabled { get; }
        public string ProxyUrl { get; }
        public string ProxyUsername { get; }
        public string ProxyPassword { get; }
        /// <summary>
        /// Both app-data paths come from CoreConfiguration, not from the registry.
        /// </summary>
        public string GarnoDorAppDataPath { get { return CoreConfiguration.GarnoDorAppDataFolder; } }
        public string SpoolerServiceAppDataFolder { get { return CoreConfiguration.SpoolerServiceAppDataFolder; } }
        public string CustomizedDomain { get; }

        /// <summary>
        /// Path.Combine does not resolve "..", so the result keeps it literally, as in
        /// BaseDirectory followed by "..\SetupGuide"; JobManagementAppPath works the same way.
        /// </summary>
        public string SetupGuideAppPath
        {
            get
            {
                return System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "..",
                    "SetupGuide"
                );
            }
        }
        public string JobManagementAppPath
        {
            get
            {
                return System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "..",
                    "JobManagement"
                );
            }
        }

        private const string RegKeySecurePrintService = "SOFTWARE\\ElteLix\\PrintAgent\\SecurePrintService";
        private const string RegKeyPrintAgent         = "SOFTWARE\\ElteLix\\PrintAgent";
        private const string RegValueUsersLocale      = "UsersLocale";

        /// <summary>
        /// Each value is read once here. A missing key or value falls back to a default through the
        /// null-conditional chains, but a value stored with a registry type other than the cast
        /// expects throws, and the constructor does not catch it.
        /// </summary>
        public Registry()
        {
            using (
                RegistryKey key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32))
            {
                using (RegistryKey pt = key?.OpenSubKey(          "SOFTWARE\\ElteLix\\PrintAgent\\PrintTracker", false))
                {
                    // Only a stored DWORD of 1 makes this a print server; a missing key or value
                    // reads as 0.
                    IsPrintServer = (int)(pt?.GetValue("PrintServer") ?? 0) == 1;
                    // The comparison ignores case, and a missing OperatingMode becomes the empty
                    // string, which never matches.
                    IsBlueprintServerlessMode = string.Compare(
                            strA: "BlueprintServerless",
                            strB:   (string)(pt?.GetValue("OperatingMode") ?? string.Empty),
                            ignoreCase:    true
                        ) == 0;
                }
            }

            using (
                RegistryKey key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32))
            {
                using (RegistryKey da = key?.OpenSubKey("SOFTWARE\\ElteLix\\PrintAgent\\ComTasks\\DistributionAgent", false))
                {
                    // Stays null when the DistributionAgent key or its MachineGuid value is
                    // absent.
                    BlueprintMachineGuid =
                        (string)da?.GetValue("MachineGuid");
                }
            }

            using (
                RegistryKey key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry32))
            {
                using (RegistryKey sp = key?.OpenSubKey(RegKeyPrintAgent, false))
                {
                    // Defaults to "" so that a missing value skips decryption below.
                    string domainEncrypted = (string)sp?.GetValue("customizedDomainEncrypted", "");
                    if (!string.IsNullOrEmpty( domainEncrypted ) )
                    {
                        try
                        {
                            CustomizedDomain = ElteLix.PrintAgent.SecurityUtil.Unprotect( domainEncrypted );
                        }
                        catch( Exception )
                        {
                            // A value that fails to decrypt ends up like an absent one, with
                            // CustomizedDomain left null.
                            CustomizedDomain = null;
                        }
                    }

                    // Both overrides read 0 when the value or the whole PrintAgent key is missing.
                    SettingsUpdateFrequencyOverrideMins =
                        (int) (sp?.GetValue( "SettingsUpdateFrequencyOverrideMins", 0 ) ?? 0);
                    OfflineModeCacheTimeoutOverrideSecs =
                        (int) (sp?.GetValue( "OfflineModeCacheTimeoutOverrideSecs", 0 ) ?? 0);

                    // PublicAPIs is a multi-string whose entries have the form name=url; without
                    // it PublicApis stays null unless serverless mode fills it below.
                    string[] rawPublicApis = (string[])sp?.GetValue("PublicAPIs");
                    if (rawPublicApis != null)
                    {
                        // Entries without '=' are dropped. Each name must appear only once,
                        // because ToDictionary throws on a repeated key.
                        PublicApis = rawPublicApis
                            .Where(api => api.Contains("="))
                            .Select(api => api.Split( new [] {'='} ))
                            .ToDictionary(
                                keySelector:   parts => parts[0],
                                elementSelector: parts => parts[1]
                            );
                    }

                    // In serverless mode the map built above is discarded and fully replaced.
                    if (IsBlueprintServerlessMode)
                    {
                        string apiUrl                   = (string)sp?.GetValue("ServerlessUrl");
                        int? webSocketPort              = (int?)sp?.GetValue("websocketport");
                        PublicApis                      = FakePublicApis(apiUrl, webSocketPort);
                        IsBlueprintServerlessCopyMode   = (int)(sp?.GetValue( "BlueprintServerlessCopy" ) ?? 0) == 1;
                    }

                    int? enforceValidation              = (int?)sp?.GetValue("EnforceCertificateValidation");
                    // A missing value enforces validation. Only a stored value other than 1, such
                    // as 0, turns it off.
                    EnforceCertificateValidation        = (enforceValidation == 1 || !enforceValidation.HasValue);

                    SecurePrinterName                   = (string)sp?.GetValue("SecurePrinterName");

                    int? proxyBypass                    = (int?)sp?.GetValue("ProxyBypassEnabled");
                    // Unlike certificate validation, a missing value leaves the bypass off; only 1
                    // enables it.
                    ProxyBypassEnabled                  = (proxyBypass == 1);
                    ProxyUrl                            = (string)sp?.GetValue("ProxyUrl");
                    ProxyUsername                       = (string)sp?.GetValue("ProxyUsername");
                    ProxyPassword                       = (string)sp?.GetValue("ProxyPassword");
                }
            }
        }

        /// <summary>
        /// No state is reread, so changes after construction are not picked up.
        /// </summary>
        public void Reload()
        {
        }

        /// <summary>
        /// The user's hive is checked before HKLM, and the first hive that holds the Printers
        /// policy key decides. A user key with DisableHTTPPrinting set to 0 therefore returns false
        /// without looking at the machine policy.
        /// </summary>
        public bool IsPrintingOverHttpDisabled( string userSid = null)
        {
            try
            {
                var listOfKeys = new List<RegistryKey>();

                if (!string.IsNullOrEmpty(userSid))
                {
                    // Opening by SID gives null when that user's hive is not loaded; the hive?.
                    // below then skips it.
                    listOfKeys.Add( Microsoft.Win32.Registry.Users.OpenSubKey( userSid, false ) );
                }

                listOfKeys.Add( Microsoft.Win32.Registry.LocalMachine );

                foreach (var hive in listOfKeys)
                {
                    using (hive)
                    using (var key = hive?.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\Windows NT\\Printers", false))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        // If the policy key exists but lacks this value, casting null to int
                        // throws, and the catch below turns that into false.
                        return (int)key.GetValue("DisableHTTPPrinting") == 1;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("[{0}.{1}] Cannot read registry: {2}", "Registry", "IsPrintingOverHttpDisabled", exception.Message);
                Logger.LogVerbose("[{0}.{1}] Assume PrintingOverHttp not disabled.", "Registry", "IsPrintingOverHttpDisabled");
            }

            return false;
        }


        /// <summary>
        /// The result is true only when the Providers "order" list exists and has no entry equal to
        /// "Internet Print Provider", ignoring case.
        /// </summary>
        public bool IsIppClientDisabled()
        {
            const string registryKeyPath = @"SYSTEM\CurrentControlSet\Control\Print\Providers\";
            const string valueName = @"Internet Print Provider";
            try
            {
                using (
                    var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeyPath, false))
                {
                    // A missing key or value is replaced by a list holding the provider name, so
                    // the method returns false. An empty stored list makes All return true, which
                    // reports the client as disabled.
                    string[] order = key?.GetValue("order") as string[] ?? new[] { valueName };
                    if (order.All(x => string.Compare(x, valueName, StringComparison.OrdinalIgnoreCase) != 0))
                    {
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("[{0}.{1}] Cannot read registry: {2}", "Registry", "IsIppClientDisabled", exception.Message);
                Logger.LogVerbose("[{0}.{1}] Assume Ipp Client not disabled.", "Registry", "IsIppClientDisabled");
            }

            return false;
        }

        /// <summary>
        /// The SecureDeliveryPort subkey is opened for writing but never created; if it is absent,
        /// nothing is written. Exceptions are not caught here.
        /// </summary>
        public void WriteJobTcpPortForPortMonitor(int port)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey agentKey = key?.OpenSubKey(RegKeyPrintAgent + @"\SecureDeliveryPort", true))
            {
                if (agentKey == null)
                {
                    return;
                }

                // An int argument makes SetValue store a DWORD.
                agentKey.SetValue("JobTcpPort", port);
            }
        }

        /// <summary>
        /// Builds the API map from the serverless URL, keeping only its host for the derived
        /// entries. Scheme, port and path do not carry over, and with no stored port the
        /// CloudConnector address uses 7777.
        /// </summary>
        private static Dictionary<string,string> FakePublicApis( string serverlessUrl, int? webSocketPort )
        {
            var dict = new Dictionary<string,string>
            {
                { "GarnoDorSrApi", serverlessUrl }
            };

            // A null or relative serverlessUrl makes the Uri constructor throw, which propagates
            // out of the Registry constructor.
            Uri uri = new Uri( serverlessUrl );

            string cloudConnector = string.Format( "wss://{0}:{1}/CloudConnector", uri.Host, webSocketPort ?? 7777 );
            dict.Add( "CloudConnector", cloudConnector );

            string login = string.Format( "https://{0}/login", uri.Host );
            dict.Add( "LoginApi", login );

            return dict;
        }

        public string GetCurrentUsersLocale()
        {
            try
            {
                using ( RegistryKey key = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 ) )
                using ( RegistryKey secure = key?.OpenSubKey( ( RegKeySecurePrintService ), false ) )
                {
                    object locale = secure?.GetValue( RegValueUsersLocale );
                    // ToString accepts any stored value type. A missing key or value gives null,
                    // the same as the error path.
                    return ( locale == null ) ? null : locale.ToString();
                }
            }
            catch ( Exception ex )
            {
                Logger.LogError( "[Registry.GetCurrentUsersLocale] Exception: {0}", ex.Message );
                return null;
            }
        }

        public void SetCurrentUsersLocale( string locale )
        {
            try
            {
                using ( RegistryKey key = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 ) )
                using ( RegistryKey secure = key?.CreateSubKey( ( RegKeySecurePrintService ), true ))
                {
                    // A null locale makes SetValue throw ArgumentNullException, which is logged
                    // below rather than raised.
                    secure?.SetValue( RegValueUsersLocale, locale );
                }
            }
            catch ( Exception ex )
            {
                Logger.LogError( "[Registry.SetCurrentUsersLocale] Exception: {0}", ex.Message );
            }
        }

        /// <summary>
        /// Reads the file version attribute of the entry assembly, not the registry, and yields
        /// null when that attribute is absent.
        /// </summary>
        public string GetAgentVersion()
        {
            return ( Assembly.GetEntryAssembly().GetCustomAttributes(
                         typeof( AssemblyFileVersionAttribute ) ).FirstOrDefault() as AssemblyFileVersionAttribute )?.Version;
        }
    }
}
