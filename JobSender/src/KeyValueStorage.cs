/*
 * Persists string settings in two property-list files under the install path, a main store and a
 * volatile store. Each is held in memory as a mutable dictionary loaded at construction. Reads
 * pick a store and lock that dictionary; each write updates the dictionary and rewrites its whole
 * file at once. Reload swaps in a freshly loaded main dictionary under the swap lock, which
 * main-store writes also take.
 */
using System;
using Foundation;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
	/// <summary>
	/// this class provides persistence to underlying key-value settings store.
	/// </summary>
	class KeyValueStorage : IKeyValueStorage
	{
		/// <summary>
		/// All four paths are set in the static constructor before Instance is created, so Instance
		/// must stay last there for its constructor to see them.
		/// </summary>
		public static readonly string BaseInstallPath;
		public static readonly string ApplicationDataPath;
		public static readonly string MainSettingsFile;
		public static readonly string VolatileSettingsFile;

		public static readonly KeyValueStorage Instance;

		private NSMutableDictionary mainSettings;
		private NSMutableDictionary volatileSettings;

		/// <summary>
		/// Serialises replacing mainSettings in Reload with writes of the main store
		/// </summary>
		private readonly object mainSettingsSwapLock = new object();

		static KeyValueStorage()
		{
			BaseInstallPath = MacBranding.BaseInstallPath;

			ApplicationDataPath = BaseInstallPath + "/GarnoDor/AppData";
			MainSettingsFile = BaseInstallPath + "/GarnoDor.plist";
			VolatileSettingsFile = BaseInstallPath + "/GarnoDor.Volatile.plist";

			Instance = new KeyValueStorage();
		}

		/// <summary>
		/// Each new instance loads both files itself. Instances made through the factory in Main
		/// share no dictionaries with Instance, so a write through one shows in another only after
		/// that one's Reload.
		/// </summary>
		public KeyValueStorage()
		{
			mainSettings = Load(MainSettingsFile);
			volatileSettings = Load(VolatileSettingsFile);
		}

		public void Reload()
		{
			Logger.Log("[KeyValueStore.Reload]");

			lock (mainSettingsSwapLock)
			{
				mainSettings = Load(MainSettingsFile);
			}
			volatileSettings = Load(VolatileSettingsFile);
		}

		public string ReadString(StorageType storageType, string key, bool throwOnError = false)
		{
			// Volatile selects the volatile dictionary; any other value selects the main one.
			NSMutableDictionary? settings = (storageType == StorageType.Volatile) ? volatileSettings : mainSettings;
			lock (settings)
			{
				return ReadString(settings, key, throwOnError);
			}
		}

		/// <summary>
		/// Reads the main store only; any exception, including the not-found one, gives
		/// defaultValue.
		/// </summary>
		public string? ReadString(string key, string defaultValue)
		{
			try
			{
				return ReadString(StorageType.Main, key, true);
			}
			catch
			{
				return defaultValue;
			}
		}

		public void WriteString(StorageType storageType, string key, string? value)
		{
			// A null value is stored as an empty string.
			value ??= "";
			if (storageType == StorageType.Volatile)
			{
				lock (volatileSettings)
				{
					volatileSettings.Add((NSString)key, (NSString)value);
					// WriteToFile with atomically set rewrites the whole dictionary on every
					// write.
					volatileSettings.WriteToFile(VolatileSettingsFile, true);
				}
			}
			else
			{
				// Lock order is swap lock, then dictionary lock; keep that order anywhere both are
				// taken.
				lock (mainSettingsSwapLock)
				lock (mainSettings)
				{
					mainSettings.Add((NSString)key, (NSString)value);
					mainSettings.WriteToFile(MainSettingsFile, true);
				}
				Logger.Log($"[KeyValueStore.WriteString] {storageType} settings '{key}' saved");
			}
		}

		private static NSMutableDictionary Load(string settingFilename)
		{
			NSDictionary? dictionary = NSDictionary.FromFile(settingFilename);
			// A missing or unparsable file gives an empty dictionary rather than null, so later
			// locks and lookups always have an object.
			return dictionary == null ? new NSMutableDictionary() : ((NSMutableDictionary)dictionary.MutableCopy()!);
		}

		// reads a string value. If throwOnError is enabled then throws exception when value doesn't exist
		// or is not a string type.  Otherwise it will return null (indicating data not found or invalid).
		private static string? ReadString(NSMutableDictionary settings, string key, bool throwOnError)
		{
			NSObject? obj = settings.ObjectForKey((NSString)key);
			if (obj is NSString str)
			{
				return str.ToString();
			}
			// A stored value that is not a string counts as missing. The two path keys fall back
			// to the computed static paths only when absent from the file, so a stored value
			// overrides them.
			if (key == "ApplicationDataPath")
			{
				return ApplicationDataPath;
			}
			if (key == "BaseInstallPath")
			{
				return BaseInstallPath;
			}
			if (throwOnError)
			{
				throw new IndexOutOfRangeException("string entry not found in the store");
			}

			Logger.Log($"[KeyValueStore.ReadString] string entry '{key}' not found. Return null");
			return null;
		}
	}
}
