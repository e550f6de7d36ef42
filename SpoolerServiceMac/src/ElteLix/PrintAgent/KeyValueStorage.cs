/*
 * Keeps two string key-value stores, a main one and a volatile one. Each is an XML property list
 * file under BaseInstallPath and is held in memory as a dictionary. Both files are loaded when an
 * instance is built and again on Reload, and every WriteString rewrites the whole file of its
 * store. Reload and WriteString share settingsSwapLock, and each dictionary is also locked on
 * itself while it is read or written.
 */
using Claunia.PropertyList;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using System;
using System.IO;

namespace ElteLix.PrintAgent
{
    public class KeyValueStorage : IKeyValueStorage
    {
        public static string BaseInstallPath = MacBranding.BaseInstallPath;
        /// <summary>
        /// Built on first use of Instance; a constructor given an override path replaces it, so
        /// Instance returns that object.
        /// </summary>
        private static Lazy<KeyValueStorage> _instanceFactory = new Lazy<KeyValueStorage>(() => new KeyValueStorage());

        /// <summary>
        /// Computed on each access, so these paths follow any change the constructor makes to
        /// BaseInstallPath.
        /// </summary>
        public static string ApplicationDataPath => BaseInstallPath + "/GarnoDor/AppData";
        public static string MainSettingsFile => $"{BaseInstallPath}/GarnoDor.plist";
        public static string VolatileSettingsFile => $"{BaseInstallPath}/GarnoDor.Volatile.plist";

        public static KeyValueStorage Instance => _instanceFactory.Value;

        private NSDictionary mainSettings;
        private NSDictionary volatileSettings;

        /// <summary>
        /// Serialises replacing the dictionaries in Reload with writes of the stores
        /// </summary>
        private readonly object settingsSwapLock = new object();

        public KeyValueStorage(string overrideBasePath = null)
        {
            // An override changes the static BaseInstallPath, which moves all three file paths for
            // every instance before the files below are loaded.
            if (overrideBasePath != null)
            {
                BaseInstallPath = overrideBasePath;
                _instanceFactory = new Lazy<KeyValueStorage>(() => this);
            }

            mainSettings = Load(MainSettingsFile);
            volatileSettings = Load(VolatileSettingsFile);
        }

        public void Reload()
        {
            Logger.Log("[KeyValueStore.Reload]");

            lock (settingsSwapLock)
            {
                mainSettings = Load(MainSettingsFile);
                volatileSettings = Load(VolatileSettingsFile);
            }
        }

        public string ReadString(StorageType storageType, string key, bool throwOnError = false)
        {
            var settings = storageType == StorageType.Volatile ? volatileSettings : mainSettings;
            lock (settings)
            {
                return ReadString(settings, key, throwOnError);
            }
        }

        /// <summary>
        /// Reads only the main store, and any failure gives defaultValue; for example, an absent
        /// "Foo" read with default "x" throws inside and returns "x".
        /// </summary>
        public string ReadString(string key, string defaultValue = null)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            try
            {
                return ReadString(StorageType.Main, key, true);
            }
            catch
            {
                return defaultValue;
            }
        }

        public void WriteString(StorageType storageType, string key, string value)
        {
            if (value == null)
                value = "";

            // Locks are taken as settingsSwapLock then the dictionary, so the write goes into the
            // dictionary Reload last installed and its file is saved before any swap.
            lock (settingsSwapLock)
            {
                var settings = storageType == StorageType.Main ? mainSettings : volatileSettings;
                var path = storageType == StorageType.Main ? MainSettingsFile : VolatileSettingsFile;

                lock (settings)
                {
                    // Removing first lets Add replace a key that is already present.
                    settings.Remove(key);
                    settings.Add(key, value);
                    Save(settings, path);
                }
            }

            if (storageType == StorageType.Main)
                Logger.Log($"[KeyValueStore.WriteString] {storageType} settings '{key}' saved");
        }

        private static void Save(NSDictionary settings, string settingsPath)
        {
            // The full XML goes to a temporary file first, so the real file is only replaced once
            // writing has finished.
            var tmpPath = settingsPath + ".tmp";

            PropertyListParser.SaveAsXml(settings, new FileInfo(tmpPath));
            // File.Move has no overwrite on .NET Framework/Mono: Replace swaps an existing file in.
            if (File.Exists(settingsPath)) File.Replace(tmpPath, settingsPath, null); else File.Move(tmpPath, settingsPath);
        }

        private static NSDictionary Load(string settingFilename)
        {
            // A missing file is written out as an empty dictionary, so later loads find it.
            if (!File.Exists(settingFilename))
            {
                var settings = new NSDictionary();
                Save(settings, settingFilename);
                 return settings;
            }

            var dictionary = PropertyListParser.Parse(settingFilename) as NSDictionary;
            if (dictionary == null)
                throw new ApplicationException("Plist not in expected dictionary format");

            return dictionary;
        }

        private static string ReadString(NSDictionary settings, string key, bool throwOnError)
        {
            // Only string values count; a key holding another plist type is treated as missing.
            if (settings.ObjectForKey(key) is NSString str)
                return str.ToString();

            // These two keys fall back to the computed paths when the store has no string for
            // them.
            if (key == "ApplicationDataPath")
                return ApplicationDataPath;

            if (key == "BaseInstallPath")
                return BaseInstallPath;

            if (throwOnError)
                throw new IndexOutOfRangeException("string entry not found in the store");

            Logger.Log($"[KeyValueStore.ReadString] string entry '{key}' not found. Return null");
            return null;
        }
    }
}
