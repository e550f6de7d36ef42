using System;
using System.IO;
using ElteLix.SecurePullPrint.Service;

namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Where the agent's data folder (GarnoDor AppData) and the spooler service's folder inside it
    /// are. A program may inject how the data folder is found; otherwise the registered
    /// IRegistry.GarnoDorAppDataPath is used, then the Print Agent's default
    /// (&lt;common application data&gt;\ElteLix\GarnoDor).
    /// </summary>
    public static class CoreConfiguration
    {
        private static Func<string> garnoDorAppDataFolderLocator;

        public static void InjectGarnoDorAppDataFolderLocator(Func<string> locator)
        {
            garnoDorAppDataFolderLocator = locator;
        }

        public static string GarnoDorAppDataFolder
        {
            get
            {
                var folder = garnoDorAppDataFolderLocator?.Invoke();
                if (string.IsNullOrEmpty(folder) && garnoDorAppDataFolderLocator == null)
                {
                    folder = ServiceLocator.Registry?.GarnoDorAppDataPath;
                }

                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElteLix", "GarnoDor")
                    : folder;
            }
        }

        public static string SpoolerServiceAppDataFolder => Path.Combine(GarnoDorAppDataFolder, "SpoolerService");
    }

    /// <summary>
    /// Finds the data folder the Print Agent wrote to HKLM\SOFTWARE\ElteLix\PrintAgent
    /// (ApplicationDataPath, 32-bit view).
    /// </summary>
    public static class RegistryAppDataFolderLocator
    {
        public static string GarnoDorAppDataFolderLocator()
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                using (var key = baseKey?.OpenSubKey(@"SOFTWARE\ElteLix\PrintAgent", false))
                {
                    return key?.GetValue("ApplicationDataPath") as string;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[RegistryAppDataFolderLocator.GarnoDorAppDataFolderLocator] {0}", ex.Message);
                return null;
            }
        }
    }
}
