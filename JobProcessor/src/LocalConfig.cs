/*
 * Abstract holder of the agent's local configuration: server and proxy settings, operating mode,
 * data paths and deployment facts. Platform subclasses supply persistence through the abstract
 * Save and Get members. Current creates and initialises a single LocalConfigImpl the first time it
 * is read, unless the setter installed another instance first. The setter only succeeds while no
 * instance exists. SaveServerDetails writes every settings group through its protected Save
 * method. The derived paths are built under ApplicationDataPath or BaseInstallPath, so those must
 * be set, normally by Initialise, before the paths are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public abstract class LocalConfig
    {
        /// <summary>
        /// The two strings DeploymentType can return.
        /// </summary>
        public const string DeploymentType_Workstation = "Workstation";
        public const string DeploymentType_PrintServer = "PrintServer";

        /// <summary>
        /// Written only through CompareExchange from null, so once set it is never replaced.
        /// </summary>
        private static LocalConfig current;
        private static readonly object initLock = new object();
        public static LocalConfig Current
        {
            get
            {
                // Only the thread that wins the CompareExchange runs Initialise. Other threads wait
                // on the lock until it has finished initialising, and an initialisation
                // failure is logged while the partly set up instance is kept.
                lock (initLock)
                {
                    // The setter does not take initLock. The CompareExchange therefore stops the
                    // getter from overwriting an instance the setter installed after the null
                    // check, and an instance installed through the setter never has Initialise run
                    // by this getter.
                    if (current == null && Interlocked.CompareExchange(ref current, new LocalConfigImpl(), null) == null)
                    {
                        try
                        {
                            current.Initialise();
                            Logger.Log("[LocalConfig.Current] Initialized.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "[LocalConfig.Current] Initialization failed, continuing");
                        }
                    }
                }
                return current;
            }
            set
            {
                // A second assignment is logged and ignored, and the first instance stays current.
                if (Interlocked.CompareExchange(ref current, value, null) != null)
                {
                    Logger.LogError("[LocalConfig.Current] The current config can ONLY be set when it is empty");
                }
            }
        }

        public abstract void Initialise();
        protected abstract void SaveOperatingMode();
        protected abstract void SaveServerUrl();
        protected abstract void SaveSecurePrinterName();
        protected abstract void SaveDefaultDataPrivacyRegion();
        protected abstract void SaveProxySettings();
        protected abstract void SaveServerProtocolVersion();
        protected abstract void SavePublicApis();
        protected abstract void SaveCustomizedDomain();
        public abstract Guid PrepareMachineGuid(string salt = null, bool writeBack = false);
        public abstract DateTime? GetLastJobPostedTime();
        public abstract void SetLastJobPostedTime(DateTime utcTime);
        public abstract string GetRegisteredRegion();

        public virtual void ReadSystemProxySettings(string targetUrl)
        { }

        /// <summary>
        /// Resets only the in-memory values a user can edit. Certificate validation goes back to
        /// true and the proxy credentials become empty strings, not null. ServerUrl and OpMode are
        /// untouched, and nothing is persisted until a Save method runs.
        /// </summary>
        public void ClearUiValues()
        {
            CustomizedDomain = null;
            SecurePrinterName = null;
            EnforceCertificateValidation = true;
            ProxyUrl = null;
            ProxyBypassEnabled = false;
            ProxyUsername = "";
            ProxyPassword = "";
            PublicApis = null;
        }

        public string ServerUrl { get; set; }
        public string BpServerlessUrl { get; set; }
        public bool BpServerlessCopy { get; set; }
        public string CustomizedDomain { get; set; }
        public string SecurePrinterName { get; set; }
        public string OpMode { get; set; }
        public bool IsAutoUpdateDisabled { get; set; }
        public bool EnforceCertificateValidation { get; set; }
        public CommunicationProtocolVersion ServerProtocolVersion { get; set; }

        public Uri ProxyUrl { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        /// <summary>
        /// Builds a new WebProxy on every read, or returns null when no ProxyUrl is set.
        /// Credentials are attached even when username and password are empty. ProxyBypassEnabled
        /// is not applied here.
        /// </summary>
        public WebProxy WebProxy
        {
            get
            {
                if (ProxyUrl != null)
                {
                    return new WebProxy()
                    {
                        Address = ProxyUrl,
                        Credentials = new NetworkCredential(ProxyUsername, ProxyPassword)
                    };
                }
                return null;
            }
        }
        public bool ProxyBypassEnabled { get; set; }
        public IList<Api> PublicApis { get; set; }
        public string DefaultDataPrivacyRegion { get; set; }
        public PrintAgentType PrintAgentType { get; set; }

        public bool IsBlueprintOperatingMode()
        {
            // Exact, case-sensitive match: "blueprint" and "BlueprintServerless" both give false.
            return OpMode == "Blueprint";
        }

        public bool IsBlueprintServerlessOperatingMode()
        {
            // Case-insensitive compare. A null OpMode does not compare equal, so it gives false.
            return string.Compare(OpMode, "BlueprintServerless", true) == 0;
        }

        public bool IsPrintAgentInstalled { get; protected set; }

        public virtual void GetFaultStatus(ref int faulted, ref string reason)
        {
            // By default the config reports no fault and no reason.
            faulted = 0;
            reason = null;
        }

        public virtual bool MachineRequiresReboot()
        {
            return false;
        }

        public virtual bool AutomaticUpdateDisabled()
        {
            // By default updates count as disabled. This is separate from the IsAutoUpdateDisabled
            // property.
            return true;
        }

        public virtual MemCache.Policy GetPolicyFromRegistry(string category)
        {
            return null;
        }

        public virtual bool DeferAgentRegistration()
        {
            return false;
        }

        public virtual bool IsVdiImage()
        {
            return false;
        }

        public string DeploymentType
        {
            get
            {
                // Jalvitor agents always report as print servers, whatever IsPrintServer is set
                // to.
                if (PrintAgentType == PrintAgentType.Jalvitor)
                {
                    return DeploymentType_PrintServer;
                }
                // Every other agent type follows IsPrintServer.
                return IsPrintServer ? DeploymentType_PrintServer : DeploymentType_Workstation;
            }
        }
        public string ApplicationDataPath { get; protected set; }
        public string BaseInstallPath { get; protected set; }
        /// <summary>
        /// Only LogsPath and SecurePrintInstallPath are normalised with GetFullPath. Path.Combine
        /// throws if ApplicationDataPath is null.
        /// </summary>
        public string LogsPath { get { return Path.GetFullPath(Path.Combine(ApplicationDataPath, "Logs")); } }
        public string SettingsCachePath { get { return Path.Combine(ApplicationDataPath, "SettingsCache"); } }
        public string RegistrationPath { get { return Utilities.PathCombine(ApplicationDataPath, "Registration"); } }
        public string OfflineJobsPath { get { return Utilities.PathCombine(ApplicationDataPath, "Stores", "OfflineJobs"); } }
        public string AutomaticHrFileUploadPath { get { return Utilities.PathCombine(ApplicationDataPath, "Stores", "UserDataUpload"); } }
        public string AutomaticHrFileUploadFailedPath { get { return Utilities.PathCombine(ApplicationDataPath, "Stores", "UserDataUpload", "Failed"); } }
        public string AutomaticHrFileUploadSuccessPath { get { return Utilities.PathCombine(ApplicationDataPath, "Stores", "UserDataUpload", "Uploaded"); } }
        public string UpdatesPath { get { return Path.Combine(ApplicationDataPath, "Updates"); } }
        public string DeploymentPath { get { return Path.Combine(ApplicationDataPath, "Deployment"); } }
        public string UpdatesWorkingPath { get { return Path.Combine(UpdatesPath, "Temp"); } }
        /// <summary>
        /// Built under BaseInstallPath, not under ApplicationDataPath like the other paths.
        /// </summary>
        public string SecurePrintInstallPath { get { return Path.GetFullPath(Path.Combine(BaseInstallPath, "SpoolerService")); } }
        public Version CurrentVersion { get; protected set; }
        public bool IsPrintServer { get; protected set; }
        public int MaxBatchSize { get; protected set; }
        public bool ScheduledExportEnabled { get; protected set; }
        public bool MonitorDirectoryEnabled { get; protected set; }

        /// <summary>
        /// Calls all eight protected Save methods in a fixed order. A derived class can override
        /// this to change the order or the set.
        /// </summary>
        public virtual void SaveServerDetails()
        {
            SaveOperatingMode();
            SaveServerUrl();
            SaveSecurePrinterName();
            SaveDefaultDataPrivacyRegion();
            SaveCustomizedDomain();
            SaveProxySettings();
            SaveServerProtocolVersion();
            SavePublicApis();
        }

        /// <summary>
        /// The list is assigned before SavePublicApis runs, so the save writes the new list.
        /// </summary>
        public virtual void UpdatePublicApis(IList<Api> publicApis)
        {
            PublicApis = publicApis;
            SavePublicApis();
        }

        public virtual void UpdateServerProtocolVersion()
        {
            SaveServerProtocolVersion();
        }

        /// <summary>
        /// Uses DNS to get the fully qualified host name. If the lookup fails, it falls back to the
        /// machine name, which carries no domain part.
        /// </summary>
        protected static string GetFullyQualifiedDomainName()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "[LocalConfig.GetFullyQualifiedDomainName] Cannot get FQDN, use machine name instead. Error: {0}",
                    ex.Message);
                return Environment.MachineName;
            }
        }

        protected LocalConfig()
        { }

        internal static IList<Api> ParsePublicApis(string[] publicApis)
        {
            // Entries without "=" are skipped, the text before the first "=" is the Name and the
            // rest is the Endpoint. For example, "a=b=c" gives Name "a" and Endpoint
            // "b=c". A null input gives an empty list.
            return publicApis?.Where(api => api.Contains('=')).Select(api =>
            {
                // A count of 2 splits only at the first "=", and the Contains filter guarantees
                // two parts. So "a=" gives an empty Endpoint and "=b" gives an empty Name.
                var values = api.Split(new[] { '=' }, 2);
                return new Api()
                {
                    Name = values[0],
                    Endpoint = values[1]
                };
            }).ToList() ?? new List<Api>();
        }
    }
}
