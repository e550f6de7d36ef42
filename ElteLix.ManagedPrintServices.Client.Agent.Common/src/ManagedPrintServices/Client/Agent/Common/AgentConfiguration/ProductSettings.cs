using System;
using System.IO;
using System.Reflection;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using Microsoft.Win32;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration
{
    /// <summary>
    /// The install record of the product: HKLM <c>SOFTWARE\&lt;CompanyFolder&gt;\&lt;ProductFolder&gt;</c>
    /// (32-bit view) with the values <c>ApplicationDataPath</c>, <c>InstallPath</c> and <c>Version</c>,
    /// written by the installer and the updater. The folders the agent uses lie under ApplicationDataPath.
    /// </summary>
    public sealed class ProductSettings
    {
        public ProductSettings(bool loadFromRegistry)
        {
            if (loadFromRegistry)
            {
                using (var key = OpenProductKey(false))
                {
                    this.ApplicationDataPath = key?.GetValue("ApplicationDataPath") as string;
                    this.InstallPath = key?.GetValue("InstallPath") as string;
                    Version.TryParse(key?.GetValue("Version") as string ?? "", out Version version);
                    this.Version = version;
                }
            }

            this.InstallPath = this.InstallPath ?? Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            this.Version = this.Version ?? (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        }

        public string ApplicationDataPath { get; }

        public string InstallPath { get; }

        public Version Version { get; }

        public string ConfigurationPath => this.Under("Configuration");

        public string DiagnosticsPath => this.Under("Diagnostics");

        public string RegistrationPath => this.Under("Registration");

        public string OfflineDataPath => this.Under("OfflineData");

        public string UpdatesPath => this.Under("Updates");

        public string UpdatesWorkingPath => Path.Combine(this.UpdatesPath, "Working");

        /// <summary>
        /// True when the agent service is registered with the service control manager.
        /// </summary>
        public bool IsAgentServiceInstalled => ServiceOperations.IsServiceInstalled(BrandingHelper.AgentServiceName);

        /// <summary>
        /// The diagnostics folder when it can be written to, else a folder in the user's temp folder
        /// (for programs run without the agent installed or without rights to its folders).
        /// </summary>
        public string ChooseWriteableDiagnosticsPath()
        {
            foreach (var path in new[] { !string.IsNullOrEmpty(this.ApplicationDataPath) ? this.DiagnosticsPath : null, Path.Combine(Path.GetTempPath(), BrandingHelper.ProductFolderName, "Diagnostics") })
            {
                if (path == null)
                {
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(path);
                    string probe = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    return path;
                }
                catch (Exception)
                {
                    // try the next one
                }
            }

            return Path.GetTempPath();
        }

        /// <summary>
        /// Records the installed product version (after an update).
        /// </summary>
        public static void SetVersion(Version version)
        {
            using (var key = OpenProductKey(true))
            {
                key.SetValue("Version", version.ToString());
            }
        }

        private string Under(string folder)
        {
            if (string.IsNullOrEmpty(this.ApplicationDataPath))
            {
                throw new InvalidOperationException("The product's install record holds no ApplicationDataPath.");
            }

            return Path.Combine(this.ApplicationDataPath, folder);
        }

        private static RegistryKey OpenProductKey(bool writable)
        {
            string keyPath = $@"SOFTWARE\{BrandingHelper.CompanyFolderName}\{BrandingHelper.ProductFolderName}";
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                return writable ? baseKey.CreateSubKey(keyPath) : baseKey.OpenSubKey(keyPath);
            }
        }
    }
}
