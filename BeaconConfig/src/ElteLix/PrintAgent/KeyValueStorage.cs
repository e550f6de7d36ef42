/*
 * Keeps two plist-backed string dictionaries, a main store and a volatile store. The constructor
 * loads both into memory and Reload loads them again. Reads look up the in-memory copy. Each write
 * updates that copy and then rewrites the whole matching file at once, so the file follows the
 * last write. A separate swap lock lets Reload replace the main dictionary without a concurrent
 * main-store write landing in the dictionary being replaced, while each dictionary is locked for a
 * single read or write.
 */
using Foundation;
using System;
using System.Linq;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Read/write settings into /Library/Application Support/Evritro/GarnoDor.plist and GarnoDor.Volatile.plist settings file
    /// </summary>
    internal class KeyValueStorage : IKeyValueStorage
    {
        /// <summary>
        /// All four paths are fixed at type initialisation from the branding base path; ReadString
        /// also returns ApplicationDataPath and BaseInstallPath for those key names when the store
        /// lacks them.
        /// </summary>
        public static readonly string BaseInstallPath = MacBranding.BaseInstallPath;
        public static readonly string ApplicationDataPath = BaseInstallPath + "/GarnoDor/AppData";
        public static readonly string MainSettingsFile = BaseInstallPath + "/GarnoDor.plist";
        public static readonly string VolatileSettingsFile = BaseInstallPath + "/GarnoDor.Volatile.plist";

        /// <summary>
        /// Created at type initialisation, so both settings files are read the first time the type
        /// is used.
        /// </summary>
        public static readonly KeyValueStorage Instance = new KeyValueStorage();

        /// <summary>
        /// Settings from GarnoDor.plist file
        /// </summary>
        NSMutableDictionary mainSettings;

        /// <summary>
        /// Settings from GarnoDor.Volatile.plist file
        /// </summary>
        NSMutableDictionary volatileSettings;

        /// <summary>
        /// Serialises replacing mainSettings in Reload with writes of the main store
        /// </summary>
        private readonly object mainSettingsSwapLock = new object();

        public KeyValueStorage()
        {
            mainSettings = Load(MainSettingsFile);
            volatileSettings = Load(VolatileSettingsFile);

        }

        /// <summary>
        /// Sync in memory settings with the settings files
        /// </summary>
        public void Reload()
        {
            Logging.Logger.Log("[KeyValueStore.Reload]");
            // Only the main dictionary is swapped under this lock, the same lock WriteString takes
            // for main-store writes.
            lock (mainSettingsSwapLock)
            {
                mainSettings = Load(MainSettingsFile);
            }
            volatileSettings = Load(VolatileSettingsFile);
        }

        /// <summary>
        /// Read string entry from the store 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="throwOnError"></param>
        /// <returns>retrieved string. Returns default value if retrieving value fails</returns>
        /// <exception cref="IndexOutOfRangeException">Key not found</exception>
        public string ReadString(StorageType storageType, string key, bool throwOnError = false)
        {
            // The dictionary is picked before locking, and the lock is on that dictionary object
            // itself rather than on the swap lock.
            var settings = storageType == StorageType.Volatile ? volatileSettings : mainSettings;
            lock (settings)
            {
                return ReadString(settings, key, throwOnError);
            }
        }

        /// <summary>
        /// Read string entry from the store or return default value
        /// </summary>
        public string ReadString(string key, string defaultValue)
        {
            try
            {
                // Reads only the main store with throwing on, so a missing or non-string key, or
                // any other exception, falls through to defaultValue; a key cleared by WriteString
                // holds an empty string and returns that, not the default.
                return ReadString(StorageType.Main, key, true);
            }
            catch { }
            return defaultValue;
        }

        public void WriteString(StorageType storageType, string key, string value)
        {
            // Null is stored as an empty string, which is how callers clear a key: the key stays
            // in the file with an empty value.
            if (value == null)
                value = string.Empty;

            if (storageType == StorageType.Volatile)
            {
                var settings = volatileSettings;
                lock (settings)
                {
                    settings.Add((NSString)key, (NSString)value);
                    settings.WriteToFile(VolatileSettingsFile, true);
                }
                return;
            }

            // The swap lock is taken before the dictionary lock, so Reload cannot replace
            // mainSettings between this read of the field and the file write.
            lock (mainSettingsSwapLock)
            {
                var mainSettings = this.mainSettings;
                lock (mainSettings)
                {
                    mainSettings.Add((NSString)key, (NSString)value);
                    mainSettings.WriteToFile(MainSettingsFile, true);
                }
            }
            Logging.Logger.Log($"[KeyValueStore.WriteString] {storageType} settings '{key}' saved");
        }

        #region Helpers

        /// <summary>
        /// A missing or unreadable file yields an empty dictionary, so a first run starts with no
        /// settings; otherwise the loaded dictionary is copied into a mutable one so writes can
        /// change it.
        /// </summary>
        private static NSMutableDictionary Load(string settingFilename)
        {
            var settings = NSDictionary.FromFile(settingFilename);
            if (settings == null)
            {
                return new NSMutableDictionary();
            }
            return (NSMutableDictionary)settings.MutableCopy();
        }

        /// <summary>
        /// Read string entry from the store 
        /// </summary>
        private static string ReadString(NSMutableDictionary settings, string key, bool throwOnError)
        {
            var objectForKey = settings.ObjectForKey((NSString)key);
            if (objectForKey is NSString)
            {
                return objectForKey as NSString;
            }

            // These fallbacks apply only when the store has no string under these keys, so an
            // entry in the file overrides the built-in paths.
            if (key == "ApplicationDataPath")
                return ApplicationDataPath;

            if (key == "BaseInstallPath")
                return BaseInstallPath;

            if (throwOnError)
            {
                throw new IndexOutOfRangeException("string entry not found in the store");
            }

            Logging.Logger.Log("[KeyValueStore.ReadString] string entry '" + key + "' not found. Return null");
            return null;
        }

        #endregion
    }
}
