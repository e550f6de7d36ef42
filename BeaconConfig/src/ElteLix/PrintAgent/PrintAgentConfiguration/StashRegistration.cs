/*
 * Keeps per-region copies of the machine's registration so it can be stashed, cleared or swapped
 * for another region's. Stash copies the listed AppData folders, the printer drivers folder and
 * the main settings plist into Regions/<name> under AppData. ApplyStash clears the current
 * registration, copies a stash back and reloads the key-value store. ClearRegistration deletes the
 * listed files, removes the print queues and resets region-bound settings. The current region name
 * lives in the main store under RegisteredRegion. Each public method catches and logs exceptions
 * and returns false, leaving any steps already done in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.PrintAgentConfiguration
{
    public static class StashRegistration
	{
		const string RegionsBaseFolder = "Regions";
		const string PrinterDriversFolder = "PrinterDrivers";
		const string RegKeyFile = "GarnoDor.plist";

		/// <summary>
		/// Item1 is a folder relative to AppData and Item2 a file pattern. Stash and ApplyStash
		/// copy every top-level file of each folder and ignore the pattern, while ClearRegistration
		/// deletes only files matching it; for the empty-folder entry this means the whole AppData
		/// root is copied but only MachineKey is deleted there.
		/// </summary>
		static readonly List<Tuple<string, string>> AppDataFiles = new List<Tuple<string, string>>
		{
			// Relative AppData path and file pattern
			new Tuple<string, string>("Registration", "CustomerKey.bin"),
			new Tuple<string, string>("Registration", "Setup.ini"),
			new Tuple<string, string>("Deployment", "InstallConfig.ini"),
			
			// Other NSApplicationSupportDirectory files
			new Tuple<string, string>("ProfilerControlTask", "*.*"),

			// Master storage folder copy calls
			new Tuple<string, string> ("Stores/DeviceMonitorJobs", "*.*"),
			new Tuple<string, string> ("Stores/LogicalPrinters", "*.*"),
			new Tuple<string, string> ("Stores/Message", "*.*"),
			new Tuple<string, string> ("Stores/OfflineJobs", "*.*"),
			new Tuple<string, string> ("Stores/OutboundJobs", "*.*"),
			new Tuple<string, string> ("Stores/PageCount", "*.*"),
			new Tuple<string, string> ("Stores/Policy", "*.*"),

			// Etc
			new Tuple<string, string> ("SettingsCache", "*.*"),

			new Tuple<string, string> ("SpoolerService/JobStore", "*.*"),
			new Tuple<string, string> ("SpoolerService/PolicyPrint", "*.*"),
			new Tuple<string, string> ("SpoolerService/Localization", "*.*"),
			new Tuple<string, string> ("SpoolerService/PrintTemplates", "*.*"),
			new Tuple<string, string> ("SpoolerService/Registration", "*.*"),
			new Tuple<string, string> ("SpoolerService/ReleaseTargets", "*.*"),
			new Tuple<string, string> ("SpoolerService/SettingsCache", "*.*"),

			// Registration key
			new Tuple<string, string> ("", "MachineKey"),
		};

        #region Implementation

        /// <summary>
        /// Built from LocalConfig's base install path on each use, not from KeyValueStorage's own
        /// file constants.
        /// </summary>
        static string RegKeyFilePath => Path.Combine(LocalConfig.Current.BaseInstallPath, RegKeyFile);

        public static string GetCurrentRegisteredRegion()
		{
			return KeyValueStorage.Instance.ReadString(StorageType.Main, "RegisteredRegion");
		}

		/// <summary>
		/// Both branches end up storing an empty string for a null or empty name, since WriteString
		/// turns null into empty; GetCurrentRegisteredRegion then returns that empty string, which
		/// Stash treats as unknown.
		/// </summary>
		private static void SetCurrentRegisteredRegion(string region)
		{
			if (string.IsNullOrEmpty(region))
			{
				KeyValueStorage.Instance.WriteString(StorageType.Main, "RegisteredRegion", null); // Clear Key
			}
			else
			{
				KeyValueStorage.Instance.WriteString(StorageType.Main, "RegisteredRegion", region);
			}
		}

		static string RegionsStashFolder(string name)
		{
			return Path.Combine(LocalConfig.Current.ApplicationDataPath, RegionsBaseFolder, name);
		}

		public static bool Stash(string regionName = null)
		{
			try
			{
				// Only null falls back to the stored region; an empty name passed in, or an empty
				// stored value, stops the stash below.
				if (regionName == null)
				{
					regionName = GetCurrentRegisteredRegion();
				}

				if (string.IsNullOrEmpty(regionName))
				{
					Logger.LogWarning($"Could not stash registration as region name unknown");
					return false;
				}

				Logger.Log($"Stashing registration files for region {regionName}...");

				// Remember the name of the last region we were registered with.
				SetCurrentRegisteredRegion(regionName);

				// Layout: Regions/<name>/ProgramData/<folder>, Regions/<name>/PrinterDrivers and
				// Regions/<name>/GarnoDor.plist.
				var stashFolder = RegionsStashFolder(regionName);

				// Stash AppData files
				foreach (var fileInfo in AppDataFiles)
				{
					CopyFolder(
						Path.Combine(LocalConfig.Current.ApplicationDataPath, fileInfo.Item1),
						Path.Combine(stashFolder, "ProgramData", fileInfo.Item1));
				}

				// Stash PrinterDrivers folder
				CopyFolder(
					Path.Combine(LocalConfig.Current.BaseInstallPath, "GarnoDor", PrinterDriversFolder),
					Path.Combine(stashFolder, PrinterDriversFolder));

				// Copy the settings file.
				File.Copy(RegKeyFilePath, Path.Combine(stashFolder, RegKeyFile), true);

				Logger.Log($"Stashed region {regionName}");

				return true;
			}
			catch (Exception e)
			{
				Logger.LogError(e);
				return false;
			}
		}

		/// <summary>
		/// Creates the destination even when the source is missing, then copies only the source's
		/// top-level files, overwriting existing ones; subfolders are not copied and destination
		/// files absent from the source are kept.
		/// </summary>
		private static void CopyFolder(string srcFolder, string destFolder)
		{
			Directory.CreateDirectory(destFolder);
			if (Directory.Exists(srcFolder))
			{
				var files = Directory.EnumerateFiles(srcFolder);
				foreach (var file in files)
				{
					var destFilePath = Path.Combine(destFolder, Path.GetFileName(file));
					File.Copy(file, destFilePath, true);
				}
			}
		}

		public static bool ClearRegistration()
		{
			try
			{
				Logger.Log($"Removing registration files...");

				// If there's any Region separated files.  Delete them.
				foreach (var path in AppDataFiles)
				{
					var destPath = Path.Combine(LocalConfig.Current.ApplicationDataPath, path.Item1);
					if (Directory.Exists(destPath))
					{
						// Subfolders and files not matching the pattern are left alone; folders
						// that do not exist are skipped.
						var files = Directory.EnumerateFiles(destPath, path.Item2);
						foreach (var file in files)
						{
							File.Delete(file);
						}
					}
				}

				// Clean up any Quartz queues for Secure Pull Printing
				RemoveSecurePullPrintQueues();

				// These are the preferences which are Region key. Clear these settings 
				KeyValueStorage.Instance.WriteString(StorageType.Main, "MachineGuid", null);
				// The true and false values are stored as the strings "True" and "False"; the
				// other region-bound keys are cleared to empty strings.
				KeyValueStorage.Instance.WriteString(StorageType.Main, "EnforceCertificateValidation", true.ToString());
				KeyValueStorage.Instance.WriteString(StorageType.Main, "CustomizedDomainEncrypted", null);
				KeyValueStorage.Instance.WriteString(StorageType.Main, "DefaultDataPrivacyRegion", null);
				KeyValueStorage.Instance.WriteString(StorageType.Main, "ProxyBypassEnabled", "False");
				KeyValueStorage.Instance.WriteString(StorageType.Main, "ProxyPassword", null);
				KeyValueStorage.Instance.WriteString(StorageType.Main, "ProxyUrl", null);
				KeyValueStorage.Instance.WriteString(StorageType.Main, "ProxyUsername", null);
				KeyValueStorage.Instance.WriteString(StorageType.Main, "PublicAPIs", null);
				KeyValueStorage.Instance.WriteString(StorageType.Main, "ServerUrl", null);

				// Stores an empty region, so a later Stash without a name refuses to run until a
				// region is set.
				SetCurrentRegisteredRegion(null);	// NULL being 'all clear'

				Logger.Log($"Cleared registration files");

				return true;
			}
			catch (Exception e)
			{
				Logger.LogError(e);
				return false;
			}
		}

		public static bool ApplyStash(string regionName)
		{
			try
			{
				Logger.Log($"Popping registration for region '{regionName}'...");

				// The stash folder is checked before anything is cleared, so a wrong region name
				// leaves the current registration untouched.
				var stashFolder = RegionsStashFolder(regionName);

				// Restore AppData files
				if (!Directory.Exists(stashFolder))
				{
					Logger.LogError($"Cannot switch to region {regionName} as the folder {stashFolder} does not exist");
					return false;
				}

				// Clear any leftover files that don't get overwritten by the stashed files
				if (!ClearRegistration())
				{
					Logger.LogError($"Cannot switch to region {regionName} as the current registration could not be cleared");
					return false;
				}

				foreach (var fileInfo in AppDataFiles)
				{
					CopyFolder(
						Path.Combine(stashFolder, "ProgramData", fileInfo.Item1),
						Path.Combine(LocalConfig.Current.ApplicationDataPath, fileInfo.Item1));
				}

				// PrinterDrivers folder
				CopyFolder(
					Path.Combine(stashFolder, PrinterDriversFolder),
					Path.Combine(LocalConfig.Current.BaseInstallPath, "GarnoDor", PrinterDriversFolder));

				// This overwrites the settings file on disk, including the values
				// ClearRegistration just reset.
				File.Copy(Path.Combine(stashFolder, RegKeyFile), RegKeyFilePath, true);

				// Reload makes the store read its files again after the copy; otherwise its
				// in-memory settings would still be the ones ClearRegistration left, and the next
				// main-store write, such as the region name below, would save those.
				KeyValueStorage.Instance.Reload();

				// Ensure the key is there for the next time the stash/flip happens.
				SetCurrentRegisteredRegion(regionName);

				Logger.Log($"Popped registration files for {regionName}");

				return true;
			}
			catch (Exception e)
			{
				Logger.LogError(e);
				return false;
			}
		}
        private static void RemoveSecurePullPrintQueues()
        {
			Logger.Log($"Removing the Secure Pull Print Queues");

			var spoolerServiceMac = Path.Combine(LocalConfig.Current.BaseInstallPath, "GarnoDor", "SpoolerServiceMac/SpoolerServiceMac");
			// Runs the spooler binary with a 15 second timeout and dontThrow, so a failed start, a
			// nonzero exit or a timeout is only logged and never makes ClearRegistration fail.
			var result = MacHelper.ExecuteCmd(spoolerServiceMac, "-removequeues", 15000, dontThrow: true, waitForExit: true);
			if (!result.Succeeded)
			{
				Logger.LogError($"Failed removing queue. {result}");
			}
		}

		#endregion
	}
}
