using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Security;
using System.ServiceProcess;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;
using ElteLix.PrintAgent.Resources;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;
using Ionic.Zip;
using System.Data.SqlClient;
using System.Security.AccessControl;
using static PrintTracker.Contracts.Enums;
using static ElteLix.Library.StringResources;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Security.Principal;
using System.CodeDom.Compiler;
using System.Management;
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Class to manage local configuration that cannot be configured from the server
    /// Provides an abstract base to allow configuration on either Windows Agent client or
    /// Windows mobile client
    /// </summary>
    public abstract class LocalConfig
    {
        #region "Public Constants"

        /// <summary>
        /// Deployment type to represent a workstation
        /// </summary>
        public const string DeploymentType_Workstation = "Workstation";

        /// <summary>
        /// Deployment type to represent a Print Server
        /// </summary>
        public const string DeploymentType_PrintServer = "PrintServer";

        #endregion

        #region "Private Fields"

        /// <summary>
        /// Single relationship, this class is a singleton
        /// </summary>
        private static LocalConfig current = null;

        /// <summary>
        /// The servers url
        /// </summary>
        private string m_serverUrl = null;

        /// <summary>
        /// Custom domain of the server
        /// </summary>
        private string m_customizedDomain = null;

        /// <summary>
        /// The name of server side configured secure printer
        /// </summary>
        private string m_sPrinterName = null;

        /// <summary>
        /// Flag indicating whether to enforce a valid SSL certificate when connecting to server
        /// </summary>
        private bool m_enforceCertificateValidation = true;

        /// <summary>
        /// Server's protocol version supported by this agent, instead of what is installed on the
        /// server.
        /// </summary>
        private CommunicationProtocolVersion m_serverProtocolVersion = CommunicationProtocolVersion.Current;

        /// <summary>
        /// The url to the proxy server via which to connect to server
        /// </summary>
        private Uri m_proxyUrl = null;

        /// <summary>
        /// Username to authenticate on the proxy server
        /// </summary>
        private string m_proxyUsername = null;

        /// <summary>
        /// Password (sensitive) to authenticate on the proxy server
        /// </summary>
        private string m_proxyPassword = null;

        /// <summary>
        /// Whether to bypass the proxy for local connections
        /// </summary>
        private bool m_proxyBypassEnabled = false;

        /// <summary>
        /// List of APIs exposed by the print server to be used by this agent
        /// </summary>
        private IList<Api> m_publicApis = null;

        /// <summary>
        /// Type of the PrintAgent
        /// </summary>
        private PrintAgentType m_printAgentType = PrintAgentType.Evritro;

        /// <summary>
        /// Flag indicating if print agent has been successfully installed
        /// </summary>
        private bool m_printAgentInstalled = false;

        /// <summary>
        /// Type of the deployment of print agent
        /// </summary>
        private string m_deploymentType = null;

        /// <summary>
        /// Path to ElteLix application data
        /// </summary>
        private string m_applicationDataPath = null;

        /// <summary>
        /// Path in which the PrintAgent is installed
        /// </summary>
        private string m_baseInstallPath = null;

        /// <summary>
        /// The local folder path to print transactions processed by this instance
        /// </summary>
        private string m_logsPath = null;

        /// <summary>
        /// The local folder path to the settings cache file
        /// </summary>
        private string m_settingsCachePath = null;

        /// <summary>
        /// The local folder path for the registration information
        /// </summary>
        private string m_registrationPath = null;

        /// <summary>
        /// The local folder path for the offline jobs created by this instance
        /// </summary>
        private string m_offlineJobsPath = null;

        /// <summary>
        /// The local folder path where agents drop job upload files for automatic uploads
        /// </summary>
        private string m_automaticHrFileUploadPath = null;

        /// <summary>
        /// The local folder path where agents keep track of the failed files uploaded for automatic uploads
        /// </summary>
        private string m_automaticHrFileUploadFailedPath = null;

        /// <summary>
        /// The local folder path where agents keep track of the succeeded files uploaded for automatic uploads
        /// </summary>
        private string m_automaticHrFileUploadSuccessPath = null;

        /// <summary>
        /// The local folder path for the updates folder
        /// </summary>
        private string m_updatesPath = null;

        /// <summary>
        /// The path for final deployment dir
        /// </summary>
        private string m_deploymentPath = null;

        /// <summary>
        /// The local folder path for the updates working folder
        /// </summary>
        private string m_updatesWorkingPath = null;

        /// <summary>
        /// The local path to the secure print installation
        /// </summary>
        private string m_securePrintInstallPath = null;

        /// <summary>
        /// Flag whether automatic update of the agent is disabled or not
        /// </summary>
        private bool m_isAutoUpdateDisabled = false;

        /// <summary>
        /// The current version installed on the local machine
        /// </summary>
        private Version m_currentVersion = null;

        /// <summary>
        /// Whether this installation is on a Print Server?
        /// </summary>
        private bool m_isPrintServer = false;

        /// <summary>
        /// Maximum number of jobs to enqueue in a single communication with server
        /// </summary>
        private int m_maxBatchSize = 100;

        /// <summary>
        /// Whether this instance of print agent has scheduled jobs exports enabled or not.
        /// </summary>
        private bool m_scheduledExportEnabled = false;

        /// <summary>
        /// Whether this instance of print agent has file monitoring enabled or not.
        /// </summary>
        private bool m_monitorDirectoryEnabled = false;

        #endregion

        #region "Abstract Functions"

        public abstract void Initialise();

        /// <summary>
        /// Perform any subclass specific save operation for the server url
        /// </summary>
        protected abstract void SaveServerUrl();

        /// <summary>
        /// Perform any subclass specific save operation for the Customized Domain
        /// </summary>
        protected abstract void SaveCustomizedDomain();

        /// <summary>
        /// Perform any subclass specific save operation for the protocol version.
        /// </summary>
        protected abstract void SaveServerProtocolVersion();

        /// <summary>
        /// Perform any subclass specific save operation for the name of the secure printer on server
        /// </summary>
        protected abstract void SaveSecurePrinterName();

        /// <summary>
        /// Perform any subclass specific save operation for the Proxy settings
        /// </summary>
        protected abstract void SaveProxySettings();

        /// <summary>
        /// Get a unique machine Guid to use for this machine
        /// </summary>
        /// <param name="salt">salt to use to generate Guid from machine properties</param>
        /// <returns>unique machine Guid</returns>
        /// <remarks>This function is kept abstract because the way it retrieves Guid from machine
        /// could be different for different clients like Win32/Blackberry/iPhone or Windows Mobile</remarks>
        public abstract Guid PrepareMachineGuid(string salt = null, bool writeBack = false);

        public abstract DateTime? GetLastJobPostedTime();
        public abstract void SetLastJobPostedTime(DateTime utcTime);

        /// <summary>
        /// Perform any subclass specific save operation on list of APIs exposed by the print server
        /// </summary>
        protected abstract void SavePublicApis();

        /// <summary>
        /// Get the region that this agent is registered in
        /// </summary>
        public abstract string GetRegisteredRegion();

		#endregion

		#region "Singletons & Initialisation"

		/// <summary>
		/// Constructor made protected, user should use <see cref=" LocalConfig.Current"/>
		/// </summary>
		protected LocalConfig()
        {
        }

        /// <summary>
        /// LocalConfig.Current: Current configuration implementation that should be used
        /// </summary>
        public static LocalConfig Current
        {
            get
            {
                return current;
            }

            set
            {
                current = value;
            }
        }

        #endregion

        #region "Integrated and Security Login settings"

        /// <summary>
        /// Clear UI values on Welcome page
        /// </summary>
        public void ClearUiValues()
        {
            ServerUrl = _("");
            SecurePrinterName = _("");
        }

        /// <summary>
        /// ServerUrl: Url of the PrintTracker Server
        /// </summary>
        public string ServerUrl
        {
            get
            {
                return m_serverUrl;
            }

            set
            {
                if (value != null && value.Length > 0)
                {
                    if (value.EndsWith("/", StringComparison.OrdinalIgnoreCase) ==
                        false)
                    {
                        value += "/";
                    }
                }

                m_serverUrl = value;
                SaveServerUrl();
            }
        }

        /// <summary>
        /// LocalConfig.CustomizedDomain: Url of the PrintTracker Server
        /// </summary>
        public string CustomizedDomain
        {
            get
            {
                return m_customizedDomain;
            }

            set
            {
                if (value != null && value.Length > 0)
                {
                    if (value.EndsWith("/", StringComparison.OrdinalIgnoreCase) ==
                        false)
                    {
                        value += "/";
                    }
                }

                m_customizedDomain = value;
                SaveCustomizedDomain();
            }
        }

        /// <summary>
        /// LocalConfig.SecureprinterName: Server secure printer name (windows printer mapping) used to report secure print
        /// </summary>
        public string SecurePrinterName
        {
            get
            {
                return m_sPrinterName;
            }

            set
            {
                m_sPrinterName = value;
                SaveSecurePrinterName();
            }
        }

		/// <summary>
		/// Little override, allows values to be stored for OpMode in HKCU for now
		/// with an empty string on HKLM
		/// </summary>
		public string OpMode
		{
			get
			{
			RegistryKey key = RegistryOperations.ReadRegistryKey("SOFTWARE\\ElteLix\\PrintAgent\\PrintTracker");
				if (key == null)
					return "";

				return Convert.ToString(key.GetValue("OpMode", ""));
			}
			set
			{			
				RegistryOperations.WriteToRegistry("SOFTWARE\\ElteLix\\PrintAgent\\PrintTracker", "OpMode", value);
			}
		}

		/// <summary>
		/// LocalConfig.IsAutoUpdateDisabled: Is the automatic update function for the agent disabled
		/// This will always be false for Windows Client
		/// </summary>
		public bool IsAutoUpdateDisabled
        {
            get
            {
                return m_isAutoUpdateDisabled;
            }

            set
            {
                m_isAutoUpdateDisabled = value;
            }
        }

        /// <summary>
        /// LocalConfig.ForceCertificateValidation: boolean flag indicating whether to validate SSL certificate
        /// </summary>
        public bool EnforceCertificateValidation
        {
            get { return m_enforceCertificateValidation; }
            set { m_enforceCertificateValidation = value; }
        }

        /// <summary>
        /// LocalConfig.ServerProtocolVersion: communication protocol version supported by server
        /// </summary>
        public CommunicationProtocolVersion ServerProtocolVersion
        {
            get { return m_serverProtocolVersion; }
            set
            {
                m_serverProtocolVersion = value;
                SaveServerProtocolVersion();
            }
        }

        #endregion

        #region "Internet Proxy Settings"

        /// <summary>
        /// ProxyUrl: Url of the PrintTracker proxy server to use to connect to server
        /// </summary>
        public Uri ProxyUrl
        {
            get
            {
                return m_proxyUrl;
            }

            set
            {
                m_proxyUrl = value;
            }
        }

        /// <summary>
        /// ProxyUsername: Proxy server authentication username
        /// </summary>
        public string ProxyUsername
        {
            get
            {
                return m_proxyUsername;
            }

            set
            {
                m_proxyUsername = value;
            }
        }

        /// <summary>
        /// ProxyPassword: Proxy server authentication password (sensitive)
        /// </summary>
        public string ProxyPassword
        {
            get
            {
                return m_proxyPassword;
            }

            set
            {
                m_proxyPassword = value;
            }
        }

        /// <summary>
        /// WebProxy: Return a webproxy object to use to connect to server
        /// </summary>
        public WebProxy WebProxy
        {
            get
            {
                if (ProxyUrl == null || string.IsNullOrEmpty(ProxyUrl.DnsSafeHost))
                    return null;

                ICredentials credentials = null;

                if (string.IsNullOrEmpty(ProxyUsername) == false)
                {
                    if (string.IsNullOrEmpty(ProxyPassword))
                    {
                        ProxyPassword = "";
                    }

                    Log.ReportInformation(_("[LocalMachine.WebProxy.get] Authenticating with proxy server username {0}"), ProxyUsername);
                    credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                }

                WebProxy proxy = new WebProxy(ProxyUrl, ProxyBypassEnabled, null, credentials);

                return proxy;
            }
        }

        /// <summary>
        /// ProxyBypassEnabled: whether to bypass the proxy for local connections
        /// </summary>
        public bool ProxyBypassEnabled
        {
            get
            {
                return m_proxyBypassEnabled;
            }

            set
            {
                m_proxyBypassEnabled = value;
            }
        }

		#endregion

		#region "Public/Private APIs"

		/// <summary>
		/// PublicApis: List of APIs exposed by the print server
		/// </summary>
		public IList<Api> PublicApis
        {
            get { return m_publicApis; }
            set
            {
                m_publicApis = value;
                SavePublicApis();
            }
        }

        /// <summary>
        /// PrintAgentType: Type of print agent
        /// </summary>
        public PrintAgentType PrintAgentType
        {
            get { return m_printAgentType; }
            set { m_printAgentType = value; }
        }

        #endregion

        #region "OpMode functions"

		/// <summary>
		/// Operation mode is blueprint, not restricted on v2 or v1 agents
		/// </summary>
		public bool IsBlueprintOperatingMode()
		{
			if (OpMode.Equals(FriendlyConnectionName.Blueprint.ToString(), StringComparison.CurrentCultureIgnoreCase) ||
				OpMode.Equals(FriendlyConnectionName.BlueprintV1.ToString(), StringComparison.CurrentCultureIgnoreCase))
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// Operation mode is blueprintserverless, restricted on agents supporting v2+
		/// </summary>
		public bool IsBlueprintServerlessOperatingMode()
		{
			if (OpMode.Equals(FriendlyConnectionName.BlueprintServerless.ToString(), StringComparison.CurrentCultureIgnoreCase))
			{
				return true;
			}

			return false;
		}
		#endregion

		#region "Installation Path and Post-Installation Settings"

		/// <summary>
		/// IsPrintAgentInstalled: Check if print agent has been successfully installed
		/// </summary>
		public bool IsPrintAgentInstalled
        {
            get
            {
                return m_printAgentInstalled;
            }

            protected set
            {
                m_printAgentInstalled = value;
            }
        }

        /// <summary>
        /// Get the deployment type of print agent
        /// </summary>
        public string DeploymentType
        {
            get
            {
                return m_deploymentType;
            }
        }

        /// <summary>
        /// ApplicationDataPath: Path in applicationdata in which the PrintAgent is installed
        /// </summary>
        public string ApplicationDataPath
        {
            get
            {
                return m_applicationDataPath;
            }

            protected set
            {
                m_applicationDataPath = value;
            }
        }

        /// <summary>
        /// BaseInstallPath: Path in which the PrintAgent is installed
        /// </summary>
        public string BaseInstallPath
        {
            get
            {
                return m_baseInstallPath;
            }

            protected set
            {
                m_baseInstallPath = value;
            }
        }

        /// <summary>
        /// LocalConfig.LogsPath: Local folder containing logged job files
        /// </summary>
        public string LogsPath
        {
            get
            {
                return m_logsPath;
            }
        }

        /// <summary>
        /// LocalConfig.SettingsCachePath: Local settings cache file path
        /// </summary>
        public string SettingsCachePath
        {
            get
            {
                return m_settingsCachePath;
            }
        }

        /// <summary>
        /// RegistrationPath: Local folder containing registration stream
        /// </summary>
        public string RegistrationPath
        {
            get
            {
                return m_registrationPath;
            }
        }

        /// <summary>
        /// OfflineJobsPath: Local folder containing logged job offline job files
        /// </summary>
        public string OfflineJobsPath
        {
            get
            {
                return m_offlineJobsPath;
            }
        }

        /// <summary>
        /// AutomaticHrFileUploadPath: Local folder where where agents drop job upload files
        /// for automatic uploads
        /// </summary>
        public string AutomaticHrFileUploadPath
        {
            get
            {
                return m_automaticHrFileUploadPath;
            }
        }

        /// <summary>
        /// AutomaticHrFileUploadFailedPath: Local folder where agents keep track of the failed files
        /// for automatic uploads
        /// </summary>
        public string AutomaticHrFileUploadFailedPath
        {
            get
            {
                return m_automaticHrFileUploadFailedPath;
            }
        }

        /// <summary>
        /// AutomaticHrFileUploadSuccessPath: Local folder where agents keep track of the success files
        /// for automatic uploads
        /// </summary>
        public string AutomaticHrFileUploadSuccessPath
        {
            get
            {
                return m_automaticHrFileUploadSuccessPath;
            }
        }

        /// <summary>
        /// LocalConfig.UpdatesPath: Local folder containing new updates
        /// </summary>
        public string UpdatesPath
        {
            get
            {
                return m_updatesPath;
            }
        }

        /// <summary>
        /// LocalConfig.DeploymentPath: Local folder containing updates root dir
        /// </summary>
        public string DeploymentPath
        {
            get
            {
                return m_deploymentPath;
            }
        }

        /// <summary>
        /// LocalConfig.UpdatesWorkingPath: Local folder to use to extract updates before installing it
        /// </summary>
        public string UpdatesWorkingPath
        {
            get { return m_updatesWorkingPath; }
        }

        /// <summary>
        /// LocalConfig.SecurePrinterPath: Local folder for keeping secure print sprocket installation
        /// </summary>
        public string SecurePrintInstallPath
        {
            get { return m_securePrintInstallPath; }
        }

        /// <summary>
        /// LocalConfig.CurrentVersion: Current version of the agent installed
        /// </summary>
        public Version CurrentVersion
        {
            get { return m_currentVersion; }
            protected set { m_currentVersion = value; }
        }

        /// <summary>
        /// IsPrintServer: Whether this installation is on a Print Server?
        /// </summary>
        public bool IsPrintServer
        {
            get { return m_isPrintServer; }
            protected set { m_isPrintServer = value; }
        }

        /// <summary>
        /// MaxBatchSize: Maximum number of jobs to enqueue in a single communication with server
        /// </summary>
        public int MaxBatchSize
        {
            get
            {
                return m_maxBatchSize;
            }

            protected set
            {
                m_maxBatchSize = value;
            }
        }

        /// <summary>
        /// Whether this instance of print agent has scheduled jobs exports enabled or not.
        /// </summary>
        public bool ScheduledExportEnabled
        {
            get { return m_scheduledExportEnabled; }
            protected set { m_scheduledExportEnabled = value; }
        }

        /// <summary>
        /// Whether this instance of print agent has file monitoring enabled or not.
        /// </summary>
        public bool MonitorDirectoryEnabled
        {
            get { return m_monitorDirectoryEnabled; }
            protected set { m_monitorDirectoryEnabled = value; }
        }

        #endregion

        #region "Configuration Settings Management"

        /// <summary>
        /// LocalConfig.SaveServerDetails: Save all server details
        /// </summary>
        public virtual void SaveServerDetails()
        {
            SaveServerUrl();
            SaveCustomizedDomain();
            SaveServerProtocolVersion();
            SaveSecurePrinterName();
            SaveProxySettings();
            SavePublicApis();
        }

        /// <summary>
        /// Create list of Api's from comma separated list of Api's
        /// </summary>
        /// <param name="publicApis">An array containing a list of API's</param>
        /// <returns>a System.Collections.Generic.List</returns>
        internal static IList<Api> ParsePublicApis(string[] publicApis)
        {
            IList<Api> apis = new List<Api>();
            if (publicApis != null)
            {
                foreach (var api in publicApis.Where(_api => string.IsNullOrWhiteSpace(_api)==false))
                {
                    apis.Add(Api.Parse(api));
                }
            }
            return apis;
        }

        /// <summary>
        /// Update the list of APIs exposed by the print server
        /// </summary>
        /// <param name="publicApis">list of server APIs</param>
        public virtual void UpdatePublicApis(IList<Api> publicApis)
        {
            PublicApis = publicApis;

            SavePublicApis();
        }

        /// <summary>
        /// Update the protocol version currently supported by the server
        /// </summary>
        public virtual void UpdateServerProtocolVersion()
        {
            SaveServerProtocolVersion();
        }

        /// <summary>
        /// Read system proxy settings from core windows internet settings
        /// </summary>
        /// <param name="targetUrl">url of the proxy being required to return corresponding url</param>
        public virtual void ReadSystemProxySettings(string targetUrl)
        {
            ProxyUrl = null;

            if (Uri.TryCreate(targetUrl, UriKind.Absolute, out var uri) == false || string.IsNullOrEmpty(uri.Host) || string.Equals("localhost", uri.Host,
                StringComparison.CurrentCultureIgnoreCase) || uri.Host.StartsWith("127", StringComparison.Ordinal) || uri.Host.StartsWith("::1", StringComparison.Ordinal))
            {
                try
                {
                    WebRequest.DefaultWebProxy = null;
                    return;
                }
                catch { return; }
            }

            try
            {
                // Get the default network proxy
                var netProxy = WebRequest.DefaultWebProxy;

                // Check that the proxy is defined
                if (netProxy == null)
                {
                    return;
                }

                // Get the proxy URI
                var proxyUri = netProxy.GetProxy(uri);

                // Is the proxy configured or is it direct to internet?
                if (proxyUri.Host == uri.Host)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Log.ReportException(e);
            }
        }
        
        /// <summary>
        /// Return the fault status of the server
        /// </summary>
        public virtual void GetFaultStatus(ref int faulted, ref string reason)
        {
            faulted = 0;
            reason = "";
        }

        /// <summary>
        /// Get the npm policy
        /// </summary>
        public virtual MemCache.Policy GetPolicyFromRegistry(string category)
        {
            return null;
        }

        /// <summary>
        /// Indicates whether there is any pending reboot on the machine
        /// </summary>
        /// <returns>a boolean</returns>
        public virtual bool MachineRequiresReboot()
        {
            return false;
        }

        /// <summary>
        /// Return true if automatic updates is disabled for this installation.
        /// </summary>
        /// <returns>boolean indicating if automatic updates have been disabled</returns>
        public virtual bool AutomaticUpdateDisabled()
        {
            return true;
        }

        /// <summary>
        /// Return boolean indicating whether this installation is a BaseImageComputerName installed printagent
        /// </summary>
        public virtual bool IsVdiImage() { return false; }

        /// <summary>
        /// Whether agent registration should be deferred till server setting explicitly requests to perform it
        /// </summary>
        public virtual bool DeferAgentRegistration() { return false; }

        /// <summary>
        /// Return the fully qualified domain name for current machine
        /// </summary>
        /// <returns>fully qualified domain name or just computer name if no domain is found</returns>
        protected static string GetFullyQualifiedDomainName()
        {
            string hostName = Dns.GetHostName();
            try
            {
                hostName = Dns.GetHostEntry(hostName).HostName;
            }
            catch (Exception e)
            {
                Log.ReportWarning(
                    _("[LocalConfig.GetFullyQualifiedDomainName] Failed to resolve full host name for local machine with host name {0}. Error: {1}"),
                    hostName, e.Message);
                Log.ReportException(e, false);
            }

            return hostName;
        }

        #endregion
    }
}
