using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ElteLix.Library;
using ElteLix.PrintAgent.Updater.Utilities;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// The installed print agent as the installer left it in HKLM\SOFTWARE\ElteLix\PrintAgent
    /// (Path, Version, ApplicationDataPath, ProductBrand) and the brand of this updater.
    /// </summary>
    public class AppInfo
    {
        public const string RegValueNameProductBrand = "ProductBrand";
        public const string RegValueNamePrintServer = "PrintServer";

        public AppInfo()
        {
            InstallPath = RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNamePath, null) as string;
            ApplicationDataPath = RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameApplicationDataPath, null) as string;
            InstalledVersionBrand = RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintAgent, RegValueNameProductBrand, null) as string;

            // A missing or unreadable version stays null, which ValidateUpdater reports as an
            // invalid install.
            Version version;
            if (Utility.TryParseVersion(RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameVersion, null) as string, out version))
                ApplicationVersion = version;

            object printServer = RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintTracker, RegValueNamePrintServer, 0);
            IsPrintServer = printServer is int && (int)printServer == 1;

            UpdaterBrand = GetUpdaterAttributeValue("AssemblyProductBrandAttribute");

            // A Jalvitor agent is installed below the Jalvitor product folder.
            string jalvitorFolder = GetUpdaterAttributeValue("AssemblyJalvitorProductFolderAttribute");
            IsJalvitorPrintAgent = !String.IsNullOrEmpty(jalvitorFolder) && !String.IsNullOrEmpty(InstallPath) &&
                InstallPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\').Any(part => String.Compare(part, jalvitorFolder, true) == 0);
        }

        public string ApplicationName { get { return Utilities.BrandingHelper.GetBrandedName("Print Agent"); } }
        public Version ApplicationVersion { get; private set; }
        public string InstallPath { get; private set; }
        public string ApplicationDataPath { get; private set; }
        public string InstalledVersionBrand { get; private set; }
        public string UpdaterBrand { get; private set; }
        public bool IsJalvitorPrintAgent { get; private set; }
        public bool IsPrintServer { get; private set; }
        public bool Is64BitOS { get { return Environment.Is64BitOperatingSystem; } }

        /// <summary>
        /// The branding attributes are declared by the updater program, so they are matched by type
        /// name on the entry assembly, as BrandingHelper does.
        /// </summary>
        private static string GetUpdaterAttributeValue(string attributeTypeName)
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            object attribute = assembly.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == attributeTypeName);
            PropertyInfo value = attribute != null ? attribute.GetType().GetProperty("Value") : null;
            return value != null ? (string)value.GetValue(attribute, null) : null;
        }
    }
}
