/*
 * Holds the agent's settings for the whole process. It keeps a SettingCache built from a
 * serialized Settings file in the common app-data folder and from XML documents embedded in the
 * assembly, and hands out the parsed Settings or the XML strings by kind. Callers choose when to
 * reload: InitFromLocalCache seeds the cache at start, and RefreshSettingsIfNeeded compares a
 * server timestamp with the file's last-write time and then refreshes inline or on the thread
 * pool. Each new cache that is accepted raises SettingsChanged and then runs every registered
 * IAction with the new Settings. The cache reference is swapped whole, and readers copy it to a
 * local first, so each read sees one snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using ElteLix.Library.Diagnostics;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.Utilities;

namespace ElteLix.PrintAgent
{
    public sealed class SettingsManager
    {
        private SettingsManager()
        {
        }

        /// <summary>
        /// Created once by the static initializer; the private constructor keeps it the only
        /// instance.
        /// </summary>
        static readonly SettingsManager instance = new SettingsManager();

        public static SettingsManager Instance
        {
            get { return instance; }
        }

        public event EventHandler SettingsChanged;

        /// <summary>
        /// Unknown kinds return null. In the blueprint operating modes the base, print-tracker and
        /// policy strings are null, because SettingCache stops before setting them, while
        /// normalizer settings still come from the resource.
        /// </summary>
        public string GetSettings(SettingType settingType)
        {
            var settingCache = GetSettingCache();
            if (settingCache == null)
                return null;

            switch (settingType)
            {
                case SettingType.BaseSettings:
                    return settingCache.BaseSettings;
                case SettingType.PrintTrackerSettings:
                    return settingCache.PrintTrackerSettings;
                case SettingType.NormalizerSettings:
                    return settingCache.NormalizerSettings;
                case SettingType.PolicySettings:
                    return settingCache.PolicySettings;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only one refresh runs at a time: a caller that arrives during a refresh returns at once
        /// without waiting. LoadFromCacheFile builds a new object whenever the file can be read, so
        /// the reference check skips the update only when the file is missing or unreadable, and
        /// then cacheInvalidated also stays set.
        /// </summary>
        public void RefreshSettings()
        {
            if (Interlocked.CompareExchange(ref refreshInProgress, 1, 0) != 0)
            {
                Logger.Instance.LogDebug("Settings refresh already in progress");
                return;
            }

            try
            {
                var latest = SettingCache.GetLatest(cache);
                if (latest != null && !ReferenceEquals(latest, cache))
                {
                    cache = latest;
                    cacheInvalidated = false;
                    // Subscribers are notified before the actions run, and both run on the
                    // refreshing thread.
                    NotifySettingChanged();
                    TakeActionsOnNewSettings();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "Failed to refresh settings - {0}");
            }
            finally
            {
                // Released in finally so that a throwing refresh cannot block every later one.
                Interlocked.Exchange(ref refreshInProgress, 0);
            }
        }

        /// <summary>
        /// Only marks the cache; nothing reloads until the next RefreshSettingsIfNeeded or
        /// RefreshSettings call.
        /// </summary>
        public void InvalidateSettingsCache()
        {
            cacheInvalidated = true;
        }

        /// <summary>
        /// Example: the cache file was last written at 10:00 UTC. A server stamp of 10:05 UTC
        /// triggers a refresh, while 09:59 does not unless the cache was invalidated or never
        /// loaded. A stamp with Kind Unspecified is taken as local time by ToUniversalTime.
        /// </summary>
        public void RefreshSettingsIfNeeded(DateTime? timeStampFromServer, bool synchronous = false)
        {
            var updatedTime = SettingsUpdatedTime;
            bool needed = cacheInvalidated || !updatedTime.HasValue
                || (timeStampFromServer.HasValue && timeStampFromServer.Value.ToUniversalTime() > updatedTime.Value);
            if (!needed)
                return;

            if (synchronous)
                RefreshSettings();
            else
                ThreadPool.QueueUserWorkItem(RefreshSettingsCallback);
        }

        /// <summary>
        /// Keyed by the action's runtime type name, so registering a second instance of the same
        /// type replaces the first. Registering does not run the action; it runs with the next
        /// settings that are accepted or loaded.
        /// </summary>
        public void RegisterAction(IAction action)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            lock (registeredActions)
            {
                registeredActions[action.GetType().FullName] = action;
            }
        }

        /// <summary>
        /// Unlike a refresh, this does not raise SettingsChanged, but it does run the registered
        /// actions. It returns false when the file is missing or unreadable and leaves the cache
        /// unchanged.
        /// </summary>
        public bool InitFromLocalCache()
        {
            var localCache = SettingCache.LoadFromCacheFile();
            if (localCache == null)
                return false;

            cache = localCache;
            TakeActionsOnNewSettings();
            return true;
        }

        /// <summary>
        /// Never returns null: with no cache it builds a new one from default Settings on every
        /// call and reads the embedded resources again each time.
        /// </summary>
        private SettingCache GetSettingCache()
        {
            var settingCache = cache;
            if (settingCache == null)
                settingCache = new SettingCache(DefaultSettings);

            return settingCache;
        }

        private void NotifySettingChanged()
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the actions under the lock so they run outside it; a failing action is logged and
        /// the rest still run.
        /// </summary>
        private void TakeActionsOnNewSettings()
        {
            List<IAction> actions;
            lock (registeredActions)
            {
                actions = registeredActions.Values.ToList();
            }

            var settings = Settings;
            foreach (var action in actions)
            {
                try
                {
                    action.Execute(settings);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogExceptionWarning(ex, "Failed to apply new settings - {0}");
                }
            }
        }

        /// <summary>
        /// Falls back to a new default instance when nothing has been loaded or the cache holds no
        /// Settings.
        /// </summary>
        public Settings Settings
        {
            get
            {
                var settingCache = cache;
                return settingCache != null && settingCache.SettingsFromBeacon != null ? settingCache.SettingsFromBeacon : DefaultSettings;
            }
        }

        public bool SettingsLoaded
        {
            get { return cache != null; }
        }

        /// <summary>
        /// The settings file's last-write time when the cache was built; it is null until a cache
        /// exists, which makes RefreshSettingsIfNeeded refresh.
        /// </summary>
        public DateTime? SettingsUpdatedTime
        {
            get
            {
                var settingCache = cache;
                return settingCache != null ? settingCache.LastModifiedTimeUtc : (DateTime?)null;
            }
        }

        public Settings DefaultSettings
        {
            get { return new Settings(); }
        }

        private void RefreshSettingsCallback(object state)
        {
            RefreshSettings();
        }

        EventHandler settingsChanged;
        /// <summary>
        /// 0 or 1, changed only through Interlocked in RefreshSettings.
        /// </summary>
        int refreshInProgress;
        bool cacheInvalidated;
        /// <summary>
        /// Replaced whole and never changed in place, which lets readers work from a local copy
        /// without a lock.
        /// </summary>
        SettingCache cache;
        Dictionary<string, IAction> registeredActions = new Dictionary<string, IAction>();

        /// <summary>
        /// One load of settings; its values are set while it is built and not changed afterwards.
        /// </summary>
        private class SettingCache
        {
            internal SettingCache(Settings settingsFromBeacon)
            {
                SettingsFromBeacon = settingsFromBeacon;
                XElement baseSettingsXml = LoadFromResource("BaseSettings.xml");
                XElement printTrackerSettingsXml = LoadFromResource("PrintTrackerSettings.xml");
                XElement policySettingsXml = LoadFromResource("PolicySettings.xml");
                // In either blueprint mode the constructor stops after loading the resources, so
                // the base, print-tracker and policy strings stay null.
                if (LocalConfig.Current.IsBlueprintOperatingMode() || LocalConfig.Current.IsBlueprintServerlessOperatingMode())
                {
                    return;
                }

                OverlayPrintTrackerSettings(printTrackerSettingsXml);
                BaseSettings = baseSettingsXml.ToString();
                PrintTrackerSettings = printTrackerSettingsXml.ToString();
                PolicySettings = policySettingsXml.ToString();
            }

            /// <summary>
            /// Returns the existing cache when the file cannot be loaded, which RefreshSettings
            /// detects by reference.
            /// </summary>
            internal static SettingCache GetLatest(SettingCache existingCache)
            {
                var latest = LoadFromCacheFile();
                if (latest == null)
                    return existingCache;

                Dump(latest.SettingsFromBeacon);
                return latest;
            }

            internal static SettingCache LoadFromCacheFile()
            {
                // The timestamp is read before the file itself and is DateTime.MinValue when the
                // file does not exist at that moment.
                var lastModified = File.Exists(SettingsCacheFilename) ? File.GetLastWriteTimeUtc(SettingsCacheFilename) : DateTime.MinValue;
                var settings = LoadSettingsFromFileNoThrow();
                return settings == null ? null : new SettingCache(settings) { LastModifiedTimeUtc = lastModified };
            }

            private static string SettingsCacheFilename
            {
                get
                {
                    return EvritroPaths.evritroCommonAppDataDirectoryPath + "Settings.xml";
                }
            }

            /// <summary>
            /// Any read or deserialization error is logged and gives null, so a corrupt file is
            /// treated like a missing one.
            /// </summary>
            private static Settings LoadSettingsFromFileNoThrow()
            {
                try
                {
                    if (!File.Exists(SettingsCacheFilename))
                        return null;

                    var serializer = new DataContractSerializer(typeof(Settings));
                    using (var stream = File.OpenRead(SettingsCacheFilename))
                        return (Settings)serializer.ReadObject(stream);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogExceptionWarning(ex, "Failed to load settings previously saved to local file - {0}");
                }

                return null;
            }

            internal static void Dump(Settings settings)
            {
                Logger.Instance.LogDebug("latest settings loaded: {0}", settings != null);
            }

            private void OverlayPrintTrackerSettings(XElement printTrackerSettingsXml)
            {
                if (SettingsFromBeacon == null || printTrackerSettingsXml == null)
                    return;
            }

            public Settings SettingsFromBeacon { get; private set; }

            public DateTime LastModifiedTimeUtc { get; private set; }

            public string BaseSettings { get; private set; }

            public string PrintTrackerSettings { get; private set; }

            /// <summary>
            /// Not stored: each read parses the resource again, and it is filled even in the
            /// blueprint modes.
            /// </summary>
            public string NormalizerSettings
            {
                get
                {
                    return LoadFromResource("NormalizerSettings.xml").ToString();
                }
            }

            public string PolicySettings { get; private set; }

            /// <summary>
            /// Picks the first manifest resource whose name ends with the given file name, ignoring
            /// case, so the namespace prefix need not be known. A missing resource throws, and the
            /// constructor lets that exception through.
            /// </summary>
            private XElement LoadFromResource(string name)
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
                if (resourceName == null)
                    throw new FileNotFoundException("Settings resource not found", name);

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                    return XElement.Load(stream);
            }
        }

        public enum SettingType
        {
            BaseSettings = 1,
            PrintTrackerSettings = 2,
            NormalizerSettings = 3,
            PolicySettings = 10,
        }
    }
}
