/*
 * Handles macOS service tasks: picking a free TCP port with lsof, listing region folders under the
 * app data folder, reading the registered region from local storage, and asking the configuration
 * app to switch regions. A static flag is set under a static lock once a switch command succeeds.
 * After that, ListRegions and later SwitchRegion calls throw; nothing in this class clears the
 * flag. Install and uninstall throw NotImplementedException.
 */
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SecurePullPrint.Service.Mac
{
    public class Services : IServices
    {
        static readonly object SwitchingRegionLock = new object();
        /// <summary>
        /// Read without the lock in ListRegions, and written only inside SwitchRegion's lock.
        /// </summary>
        static bool SwitchingRegions = false;

        public Services() { }

        public void InstallService()
        {
            throw new NotImplementedException();
        }

        public void UninstallService()
        {
            throw new NotImplementedException();
        }

        public int FindAvailablePort(int defaultPort)
        {
            try
            {
                int port = defaultPort;
                bool foundAvailablePort = false;

                // Tries defaultPort, then +1000, +2000 and so on, stopping after 65535. Any lsof
                // output means the port is treated as taken.
                while (port <= 65535 && !foundAvailablePort)
                {
                    foundAvailablePort = true;
                    if (!string.IsNullOrEmpty(MacHelper.ExecuteCmd("/usr/sbin/lsof", $@"-w -i tcp:{port}", -1, true).StdOut))
                    {
                        foundAvailablePort = false;
                        // Starting from 8080, the tries are 8080, 9080 and so on up to 65080. Once
                        // the port passes 65535 the loop stops and the default is used.
                        port += 1000;
                    }
                }

                // Something has definitely gone wrong, so let's just stick with the default.

                if (!foundAvailablePort)
                {
                    Logger.LogError($"[Services.FindAvailablePort] Somethings gone wrong, could not find any available port.");
                    port = defaultPort;
                }

                Logger.Log($"[Services.FindAvailablePort] Using port {port}");
                return port;
            }
            catch (Exception fapEx)
            {
                // Any exception from running lsof also falls back to defaultPort.
                Logger.LogError($"[Services.FindAvailablePort] Exception caught while finding available port - {fapEx.Message}");
                return defaultPort;
            }
        }

        public string[] ListRegions()
        {
            if (SwitchingRegions)
            {
                Logger.LogError("[ListRegions] Currently switching regions");
                throw new ApplicationException("Currently switching regions");
            }

            List<string> result = new List<string>();

            // Just get the names of each of the folders

            string regionsConfigFolder = Path.Combine(CoreConfiguration.GarnoDorAppDataFolder, "Regions");

            // A missing Regions folder gives an empty array, not an error.
            if (Directory.Exists(regionsConfigFolder))
            {
                var di = new DirectoryInfo(regionsConfigFolder);
                result = di.GetDirectories().Select(d => d.Name).ToList();
            }

            return result.ToArray();
        }

        public string CurrentRegion()
        {
            // This may be null when no region is stored; the log shows it as NULL.
            string region = KeyValueStorage.Instance.ReadString(StorageType.Local, "RegisteredRegion", false);
            Logger.Log("Current region=" + (region ?? "NULL"));
            return region;
        }

        public void SwitchRegion(string region)
        {
            lock (SwitchingRegionLock)
            {
                if (SwitchingRegions)
                {
                    Logger.LogError("[SwitchRegion] Currently switching regions");
                    throw new ApplicationException("Currently switching regions");
                }
                // Quotes in the region are backslash-escaped. A null region gives -SwitchRegion:""
                // because concatenating null adds nothing.
                MacHelper.ExecuteCmdResult result = MacHelper.ExecuteCmd(Path.Combine(KeyValueStorage.BaseInstallPath, "GarnoDor", "GarnoDor Configuration.app/Contents/MacOS/GarnoDor Configuration"), @"-SwitchRegion:""" + region?.Replace("\"", "\\\"") + @"""", 10 * 1000, true, false);
                if (!result.Succeeded)
                {
                    Logger.LogError($"SwitchRegion result: {result}");
                    throw new ApplicationException($"Could not switch regions at this time. {result}");
                }
                // The flag is set only after the command succeeds, so a failed attempt can be
                // retried.
                SwitchingRegions = true;
                // There's technically no way to know if we're finished switching regions without
                // adding a new API to query for region switching progress, so do nothing
            }
        }
    }
}
