/*
 * Implements the service-side operations: installing and uninstalling the Windows service named
 * "Secure Spooler Service", picking a free TCP port, listing regions from folders, reading the
 * registered region from the registry, and launching Configuration.exe to switch regions. The
 * static SwitchingRegions flag is shared by every instance. SwitchRegion sets it after the tool
 * starts, and while it is set, both ListRegions and SwitchRegion throw ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.NetworkInformation;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using BrandingHelper = ElteLix.PrintAgent.BrandingHelper;
using ServiceOperations = ElteLix.SecurePullPrint.Core.ServiceOperations;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Microsoft.Win32;
using ElteLix.Library;

namespace SecurePullPrint.Service.Windows
{
    public class Services : IServices
    {
        /// <summary>
        /// This flag is static, so it applies to the whole process and not to one Services
        /// instance.
        /// </summary>
        private static bool SwitchingRegions = false;
        
        private static readonly object SwitchingRegionLock = new object();

        public void InstallService()
        {
            // Attempt to install the sps and set its description
            try
            {
                Logger.Log("[Services.InstallService] Installing the service...");

                // The binary path is the entry assembly's location, so the registered service runs
                // the same executable that was launched with /install. Errors are logged, not
                // rethrown.
                ServiceOperations.InstallService(Assembly.GetEntryAssembly().Location, "Secure Spooler Service", "IXVEVO GarnoDor Spooler Service");
                ServiceOperations.SetServiceDescription("Secure Spooler Service", SR.ServiceDescription);
            }
            catch (Exception e)
            {
                Logger.LogError("[Services.InstallService] Could not install the 'Secure Spooler Service' service - " + e.Message);
            }
        }

        public void UninstallService()
        {
            try
            {
                Logger.Log("[Services.UninstallService] Uninstalling the service...");

                ServiceOperations.UninstallService("Secure Spooler Service");

                Logger.Log("[Services.UninstallService] Removing menu shortcuts...");
                // The shortcut that points to electron.exe in the sibling Electron folder is
                // removed first. Then the product folder and the company folder are each deleted
                // if empty, inner before outer, so the outer folder can end up empty.
                ShortcutHelper.DeleteTargetedShortcutForAllUsers(
                    $"{BrandingHelper.CompanyShortcutFolderName}/{BrandingHelper.ProductName}",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Electron", "electron.exe"));
                ShortcutHelper.DeleteShortcutFolderIfEmpty($"{BrandingHelper.CompanyShortcutFolderName}/{BrandingHelper.ProductName}");
                ShortcutHelper.DeleteShortcutFolderIfEmpty($"{BrandingHelper.CompanyShortcutFolderName}");

                // This is the last step, so it is skipped if any earlier step throws.
                ServiceLocator.Registry.SetCurrentUsersLocale("");
            }
            catch (Exception e)
            {
                Logger.LogError("[Services.UninstallService] Could not uninstall the 'Secure Spooler Service' service - " + e.Message);
            }
        }

        public int FindAvailablePort(int defaultPort)
        {
            // The listener list is captured once, so a port that starts listening during the
            // search is not seen. Only listening sockets count as used.
            IPEndPoint[] usedPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            int port = defaultPort;
            bool available = false;

            // The search stops after 65535, the highest TCP port; if every candidate is
            // busy the method logs an error and falls back to defaultPort even though it is in
            // use.
            while (port <= 65535 && !available)
            {
                available = true;
                foreach (IPEndPoint endPoint in usedPorts)
                {
                    if (endPoint.Port == port)
                    {
                        available = false;
                        // Candidates go up in steps of 1000. For example, with a default of 8080
                        // and 8080 in use, 9080 is tried next and returned if free.
                        port += 1000;
                        break;
                    }
                }
            }

            if (!available)
            {
                Logger.LogError("[Services.FindAvailablePort] Somethings gone wrong, could not find any available port.");
                port = defaultPort;
            }

            Logger.Log($"[Services.FindAvailablePort] Using port {port}");

            return port;
        }

        /// <summary>
        /// Each subfolder of Regions in the GarnoDor app data folder counts as one region; a
        /// missing folder gives an empty array rather than an error.
        /// </summary>
        public string[] ListRegions()
        {
            // The flag is checked before any folder is read, so callers get an exception rather
            // than a list while a switch is underway.
            if (SwitchingRegions)
                throw new ApplicationException("Currently switching regions");

            List<String> regions = new List<String>();
            String regionFolders = Path.Combine(CoreConfiguration.GarnoDorAppDataFolder, "Regions");

            if (Directory.Exists(regionFolders))
            {
                DirectoryInfo di = new DirectoryInfo(regionFolders);

                regions = di.GetDirectories()
                    .Select(d => d.Name)
                    .ToList();
            }
            return regions.ToArray();
        }

        public string CurrentRegion()
        {
            // The 32-bit registry view is used, so on 64-bit Windows the key is read from the
            // WOW6432Node branch. A missing key or value gives null.
            using (RegistryKey serviceKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey regionKey = serviceKey?.OpenSubKey(@"SOFTWARE\ElteLix\PrintAgent", false))
                {
                    return (string)regionKey?.GetValue(@"RegisteredRegion");
                }
            }
        }

        public void SwitchRegion(string region)
        {
            // The lock makes the flag check and the later assignment one step, so two concurrent
            // callers cannot both launch the tool.
            lock (SwitchingRegionLock) {
                if (SwitchingRegions)
                    throw new ApplicationException("Currently switching regions");

                // Configuration.exe is expected one folder above the executing assembly. A null
                // directory becomes "", which makes the path relative to the working directory.
                String parentFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "..");
                String configurationExe = Path.Combine(parentFolder, "Configuration.exe");

                //Check if config tool is open, if so, warn the user we cant switch at this time.
                var configOpen = Process.GetProcessesByName("configuration");
                try
                {
                    if (configOpen.Length >= 1)
                    {
                        // Only the first process named "configuration" is compared. Both paths are
                        // made full, trailing backslashes are trimmed, and case is ignored, so a
                        // tool with the same name but a different location does not block the
                        // switch.
                        if (string.Compare(Path.GetFullPath(configOpen[0].MainModule.FileName).TrimEnd('\\'), Path.GetFullPath(configurationExe).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0)
                            throw new ApplicationException("Configuration tool is currently open");
                    }
                }
                finally
                {
                    // The finally block disposes every Process handle even when the throw above
                    // fires.
                    foreach (Process p in configOpen)
                        p.Dispose();
                }

                // Quotes are removed and trailing backslashes trimmed so the region stays one
                // quoted argument, since a trailing backslash would escape the closing quote. For
                // example, EU\ becomes /SwitchRegion:"EU". A null region becomes empty.
                String safeRegion = (region ?? "").Replace("\"", "").TrimEnd('\\');

                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = configurationExe,
                    Arguments = $"/SwitchRegion:\"{safeRegion}\"",
                    WorkingDirectory = parentFolder,
                    UseShellExecute = true
                };

                // The handle is disposed without waiting, so the method returns while the tool is
                // still running. Process.Start returns null when no new process was started.
                using (Process started = Process.Start(startInfo))
                {
                    if (started == null)
                        throw new ApplicationException("Configuration tool returned an error. Cannot switch at this time");
                }

                // The flag is set only after a successful launch. Every earlier failure throws
                // first and leaves it unchanged.
                SwitchingRegions = true;
            }
        }
    }
}
