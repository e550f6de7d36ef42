using System;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using ElteLix.Library;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using static ElteLix.Library.StringResources;
using static ElteLix.Library.RegistryOperations;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// LocalConfigImpl: implementation of the system wide configuration class to save settings
    /// as registry settings and use them from there when required
    /// </summary>
    public sealed class LocalConfigImpl : LocalConfig
    {
        static LocalConfigImpl()
        {
            string baseImageComputerName = (RegistryOperations.ReadRegistryValue("SOFTWARE\\ElteLix\\PrintAgent\\PrintTracker", "BaseImageComputerName"))?.ToString();
            isVdiImage = string.IsNullOrEmpty(baseImageComputerName) == false;
            isVdiBaseImage = isVdiImage && Environment.MachineName == baseImageComputerName;
        }

        /// <summary>
        /// Indicate whether this machine is a base VDI image for creating refers to
        /// </summary>
        private static readonly bool isVdiBaseImage;

        /// <summary>
        /// Indicate whether this machine is either a base VDI image or an image created from it
        /// </summary>
        private static readonly bool isVdiImage;

        /// <summary>
        /// Constructor initializes configuration parameters for this installation
        /// </summary>
        public LocalConfigImpl()
        {
        }

        /// <summary>
        /// The store of the server, proxy and path values; a host sets it before first use of
        /// LocalConfig.Current (the Mac hosts hand in their plist store). Unset, the registry is used.
        /// </summary>
        public static Func<IKeyValueStorage> KeyValueStorageFactory { get; set; }

        /// <summary>
        /// Implementation to initialize the configuration settings from
        /// transient storage location (settings cache file on disk or registry on the system)
        /// </summary>
        /// <remarks>Initialise() should only be called after the instance has been created as
        /// part of main program start otherwise there is a chance of overriding any user
        /// scripted run time configuration with data from transient storage location</remarks>
        public override void Initialise()
        {
            #region "Preload Configuration Settings"
            try
            {
                SettingsCacheHelper.ReadCachedSettings();
            }
            catch (Exception ex)
            {
                Log.ReportError(_("[LocalConfigImpl.Initialise] Caching error during application initialization, Exception: {0}"), ex.Message);
            }
            
            #endregion

            #region "Local / Server Configurations"
            ServerProtocolVersion = SettingsCacheHelper.ReadProtocolVersion();

            ServerUrl = SettingsCacheHelper.ReadServerUrl();

            ProxyUrl = SettingsCacheHelper.ReadProxyUrl();

            ProxyUsername = SettingsCacheHelper.ReadProxyUsername();

            ProxyPassword = SettingsCacheHelper.ReadProxyPassword();

            ProxyBypassEnabled = SettingsCacheHelper.ReadProxyBypassEnabled();

            SecurePrinterName = SettingsCacheHelper.ReadSecurePrinterName();

            CustomizedDomain = SettingsCacheHelper.ReadCustomizedDomain();

            PublicApis = SettingsCacheHelper.ReadPublicApis();

            OpMode = SettingsCacheHelper.Read(Constants.RegValueNameOperatingMode);

            DefaultDataPrivacyRegion = SettingsCacheHelper.Read(Constants.RegValueDefaultDataPrivacyRegion);

            EnforceCertificateValidation = string.Equals(SettingsCacheHelper.Read(Constants.RegValueEnforceCertificateValidation), "true", StringComparison.OrdinalIgnoreCase);

            BaseInstallPath = SettingsCacheHelper.Read("BaseInstallPath") ?? AppDomain.CurrentDomain.BaseDirectory;

            string installedDataPath = SettingsCacheHelper.Read(Constants.RegValueNameApplicationDataPath);
            // the installer (or the agent's first start) writes the data path: the agent is installed
            IsPrintAgentInstalled = !string.IsNullOrEmpty(installedDataPath);
            ApplicationDataPath = installedDataPath
                ?? Utilities.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.ElteLix, Constants.GarnoDor);

            #endregion

            if (Utilities.EnsureFolderCreated(ApplicationDataPath) == false)
            {
                return;
            }

            #region "Version Settings"
            CurrentVersion = BootstrapVersion;

            IsPrintServer = string.Equals(DeploymentType, DeploymentType_PrintServer,
                StringComparison.CurrentCultureIgnoreCase);
            #endregion
        }

        /// <summary>
        /// Implementation to read System proxy configuration for this target.
        /// </summary>
        /// <param name="targetUrl">url of the proxy being required to return corresponding url</param>
        public override void ReadSystemProxySettings(string targetUrl)
        {
            base.ReadSystemProxySettings(targetUrl);
        }

        /// <summary>
        /// Wether or not to defer agent registration till server requests to go ahead.
        /// Current implementation reads a HKLM value which when set instructs the automatic agent registration (both startup and recurring) to bail out.
        /// </summary>
        public override bool DeferAgentRegistration()
        {
            return string.Equals("true", SettingsCacheHelper.Read("OverrideAgentRegistration"), StringComparison.OrdinalIgnoreCase);
        }

        public override bool IsVdiImage()
        {
            return LocalConfigImpl.isVdiImage;
        }

        #region "Save Local/Server Configuration Settings"

        /// <summary>
        /// Save server url
        /// </summary>
        protected override void SaveServerUrl()
        {
            SettingsCacheHelper.WriteServerUrl(ServerUrl);
        }

        protected override void SaveCustomizedDomain()
        {
            SettingsCacheHelper.WriteCustomizedDomain(CustomizedDomain);
        }

        /// <summary>
        /// Save server protocol version
        /// </summary>
        protected override void SaveServerProtocolVersion()
        {
            SettingsCacheHelper.WriteProtocolVersion(ServerProtocolVersion);
            SettingsCacheHelper.FlushApplicationSettings();
        }

        /// <summary>
        /// Save secure printer name
        /// </summary>
        protected override void SaveSecurePrinterName()
        {
            //Set the Secure Printer Name
            SettingsCacheHelper.WriteSecurePrinterName(this.SecurePrinterName);
        }

        /// <summary>
        /// Update the proxy settings
        /// </summary>
        protected override void SaveProxySettings()
        {
            SettingsCacheHelper.WriteProxyUrl(
                ProxyUrl == null ? null : ProxyUrl.AbsoluteUri);
            SettingsCacheHelper.WriteProxyUsername(ProxyUsername);
            SettingsCacheHelper.WriteProxyPassword(ProxyPassword);
            SettingsCacheHelper.WriteProxyBypassEnabled(ProxyBypassEnabled);
            SettingsCacheHelper.FlushApplicationSettings();
        }

        /// <summary>
        /// Update the list of APIs exposed by the configured print server
        /// </summary>
        protected override void SavePublicApis()
        {
            SettingsCacheHelper.WritePublicApis(PublicApis);
            SettingsCacheHelper.FlushApplicationSettings();
        }
        protected override void SaveOperatingMode()
        {
            SettingsCacheHelper.Write(Constants.RegValueNameOperatingMode, OpMode);
        }

        protected override void SaveDefaultDataPrivacyRegion()
        {
            SettingsCacheHelper.Write(Constants.RegValueDefaultDataPrivacyRegion, DefaultDataPrivacyRegion);
        }
		#endregion

		#region "Unique machine identifier management"

		/// <summary>
		/// Prepare a unique value representing this machine, the salt is useful to prepare
		/// a guid based on machine properties. Salt can be supplied and cached to keep returning
		/// same guid for the machine
		/// </summary>
		/// <param name="salt">salt to use while generating guid from machine Properties</param>
		/// <param name="writeBack">if true, save the guid to HKLM incase it is needed again</param>
		/// <returns>a guid representation of machine</returns>
		/// <remarks>Note there are chances of getting notification from Security center that
		/// there is a duplicate agent installation running when agent detects itself on an install
		/// re-deployment scenario, particularly when only HKCU data is removed and HKLM data is kept
		/// as is. The notifications will be followed by clean-up of local machine's data ensuring
		/// self healing of this issue and eventual removal of notifications.</remarks>
		public override Guid PrepareMachineGuid(string salt = null, bool writeBack = false)
        {
            if (Guid.TryParse(SettingsCacheHelper.Read(Constants.RegValueNameMachineGuid), out var machineGuid))
            {
                return machineGuid;
            }
            machineGuid = salt == null ? Guid.NewGuid() : Utilities.CreateGuid(salt + Environment.MachineName);
            if (writeBack)
            {
                SettingsCacheHelper.Write(Constants.RegValueNameMachineGuid, machineGuid.ToString());
            }
            return machineGuid;
        }

        public override DateTime? GetLastJobPostedTime()
        {
            return SettingsCacheHelper.ReadLastJobPostedAtUTC();
        }

        public override void SetLastJobPostedTime(DateTime value)
        {
            SettingsCacheHelper.WriteLastJobPostedAtUTC(value);
        }

        /// <summary>
        /// Return the fault status of the server
        /// </summary>
        public override void GetFaultStatus(ref int faulted, ref string reason)
        {
            var faultRegistration = Constants.RegKeyNamePrintAgent;
            faulted = Convert.ToInt32(ReadRegistryValue(faultRegistration, Constants.RegValueNameFaulted, 0));

            reason = Convert.ToString(ReadRegistryValue(faultRegistration, Constants.RegValueNameFaultReason, _("")));
        }

        /// <summary>
        /// Indicates whether there is any pending reboot on the machine
        /// </summary>
        public override bool MachineRequiresReboot()
        {
            return Environment.HasShutdownStarted || this.GetCurrentVersion() < BootstrapVersion;
        }

        /// <summary>
        /// Return the automatic update enabled flag stored in registry
        /// </summary>
        public override bool AutomaticUpdateDisabled()
        {
            return Convert.ToInt32(ReadRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameDisableAutomaticUpdate, 0)) != 0;
        }

        /// <summary>
        /// Get the npm policy
        /// </summary>
        public override MemCache.Policy GetPolicyFromRegistry(string category)
        {
            return base.GetPolicyFromRegistry(category);
        }

        /// <summary>
        /// Get the region that the current agent is registered against
        /// </summary>
        public override string GetRegisteredRegion()
        {
            var regionUrl = SettingsCacheHelper.Read(Constants.RegValueRegisteredRegion);
            return string.IsNullOrEmpty(regionUrl) ? SettingsCacheHelper.ReadServerUrl() : regionUrl;
        }
        #endregion

        private static Version BootstrapVersion => typeof(LocalConfigImpl).Assembly.GetName().Version;

        #region "Private functions to get information required for configuribility"
        /// <summary>
        /// Helper function to return current agent version installed
        /// </summary>
        /// <returns>current agent version based on install setting in HKLM</returns>
        private Version GetCurrentVersion()
        {
            Version currentVersion = new Version(1, 0, 0, 0);
            string installKey = "SOFTWARE\\ElteLix\\PrintAgent\\PrintTracker";

            try
            {
                RegistryKey agentkey = null;
                installKey = Constants.RegKeyNamePrintTracker;

                try
                {
                    agentkey = RegistryOperations.ReadRegistryKey(installKey);

                    if (agentkey != null && agentkey.GetValue("AgentVersion") != null)
                    {
                        currentVersion = new Version(agentkey.GetValue("AgentVersion").ToString());
                    }
                }
                catch (Exception e)
                {
                    Log.ReportException(e);
                }
                finally
                {
                    if (agentkey != null)
                    {
                        agentkey.Close();
                        agentkey = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.ReportException(e);
            }

            return currentVersion;
        }
        #endregion
    }
}
