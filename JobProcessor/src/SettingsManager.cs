/*
 * Keeps one process-wide cache of agent settings and hands it to the rest of the agent, either as
 * a typed settings object or as XML and normalizer strings. Settings come from the server through
 * BeaconService, from a compressed local cache file, or are built locally in blueprint modes. On
 * the server and file paths, PostProcessSettings applies local override files and LocalConfig
 * flags before the result is wrapped in a SettingCache, which renders embedded XML templates
 * overlaid with those values. RefreshSettings swaps in a new cache only when GetLatest returns a
 * different object, then runs registered actions and raises SettingsChanged. Readers go through
 * GetSettingCache, which refreshes on first use or after an invalidation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ElteLix.PrintAgent.Communication;
using static ElteLix.PrintAgent.Communication.Channels;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using AgentSettings = ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Process-wide singleton built by the static field below, with a private constructor. Cache
    /// and invalidation state are read and written under lock(this), while RefreshSettings uses an
    /// Interlocked flag so that concurrent refreshes skip rather than queue.
    /// </summary>
    public sealed class SettingsManager
    {
        /// <summary>
        /// Selects which string GetSettings returns; the numbers are explicit, and any value
        /// outside these four makes GetSettings throw InvalidOperationException.
        /// </summary>
        public enum SettingType
        {
            BaseSettings = 1,
            PrintTrackerSettings = 2,
            NormalizerSettings = 3,
            PolicySettings = 10,
        };

        private static readonly SettingsManager instance = new SettingsManager();
        /// <summary>
        /// 0 means idle and 1 means a refresh is running; RefreshSettings sets it with
        /// CompareExchange and resets it in its finally block.
        /// </summary>
        private int refreshInProgress;

        /// <summary>
        /// Set by InvalidateSettingsCache and consumed by GetSettingCache, which clears it before
        /// refreshing, so one invalidation causes at most one refresh attempt.
        /// </summary>
        private bool cacheInvalidated;

        /// <summary>
        /// Null until the first successful load; RefreshSettings and InitFromLocalCache replace it
        /// as a whole object.
        /// </summary>
        private SettingCache cache;

        /// <summary>
        /// Keyed by IAction.Name; TakeActionsOnNewSettings looks up only the names "Uninstall" and
        /// "RemoteLogTransfer".
        /// </summary>
        private Dictionary<string, IAction> registeredActions = new Dictionary<string, IAction>();

        /// <summary>
        /// Raised by NotifySettingChanged after a new cache is stored and its actions have run; an
        /// exception from a handler is logged and not passed on.
        /// </summary>
        public event EventHandler SettingsChanged;

        private SettingsManager() { }

        public static SettingsManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Goes through GetSettingCache, so it may block on a synchronous server refresh and throws
        /// ApplicationException when no settings can be obtained. In blueprint modes the three XML
        /// strings are never assigned, so those cases return null.
        /// </summary>
        public string GetSettings(SettingType settingType)
        {
            SettingCache cache = GetSettingCache();

            switch (settingType)
            {
                case SettingType.BaseSettings:
                    return cache.BaseSettings;
                case SettingType.PrintTrackerSettings:
                    return cache.PrintTrackerSettings;
                case SettingType.NormalizerSettings:
                    return cache.NormalizerSettings;
                case SettingType.PolicySettings:
                    return cache.PolicySettings;
                default:
                    throw new InvalidOperationException("Unknown Setting type:" + settingType.ToString());
            }
        }
        /// <summary>
        /// Every exception is logged as a warning and swallowed, so callers learn of a failure only
        /// by checking SettingsLoaded or the cache time afterwards.
        /// </summary>
        public void RefreshSettings()
        {
            // CompareExchange stores 1 only when the flag was 0 and returns the old value; a
            // nonzero result means another thread is refreshing, and this call returns at once
            // without waiting for it.
            if (Interlocked.CompareExchange(ref this.refreshInProgress, 1, 0) != 0)
            {
                Logger.Log("[SettingsManager.RefreshSettings] Refresh in progress, skip current call.");
                return;
            }

            try
            {
                Logger.Log("[SettingsManager.RefreshSettings] Checking and downloading settings...");

                // GetLatest returns the same reference when nothing changed (server says not
                // modified, or a fetch failed with a cache in hand), so reference inequality marks
                // genuinely new settings.
                var existingCache = this.cache;
                var latestSettings = SettingCache.GetLatest(existingCache);
                if (latestSettings != existingCache /* basically whether new cache is created. */)
                {
                    // We now only keep the latest cache, which should be the new one
                    this.cache = latestSettings;

                    // Actions run before subscribers are notified, and both run on the thread that
                    // called RefreshSettings.
                    TakeActionsOnNewSettings();
                    NotifySettingChanged();
                }
            }
            catch (Exception e)
            {
                // Log a warning instead of error, so we kind of reduce the noise generated. The failure should still be visible for troubleshooting
                Logger.LogWarning("[SettingsManager.RefreshSettings] Exception occurred. settings available:{0}, error:{1}", this.SettingsLoaded, e.Message);
            }
            finally
            {
                // Reset in finally so that a failed refresh does not block every later one.
                this.refreshInProgress = 0;
            }
        }
        /// <summary>
        /// Only marks the cache stale; no fetch happens until the next GetSettingCache call, which
        /// is reached from GetSettings or the Settings property.
        /// </summary>
        public void InvalidateSettingsCache()
        {
            lock (this)
            {
                this.cacheInvalidated = true;
            }
        }

        /// <summary>
        /// Marks the cache stale; with refreshNow the settings are fetched from the server at once.
        /// </summary>
        public void InvalidateSettings(bool refreshNow)
        {
            // The flag is set first so that, even when refreshNow is false, the next reader
            // refreshes.
            InvalidateSettingsCache();
            if (refreshNow)
            {
                RefreshSettings();
            }
        }

        /// <summary>
        /// Decides whether to refresh by comparing the server's timestamp with the cached one. For
        /// example, a cache time of 10:00 and a server time of 10:05 refreshes, while 10:00 does
        /// not. With a null timestamp the lifted comparison is false, so it refreshes only when no
        /// cache exists yet.
        /// </summary>
        public void RefreshSettingsIfNeeded(DateTime? timeStampFromServer, bool synchronous = false /* This is more for unit-testing purpose */)
        {
            // First we need to decide whether there's a need to refresh...
            SettingCache cache = this.cache;
            if (cache == null || timeStampFromServer > cache.LastModifiedTimeUtc)
            {
                Logger.Log("[SettingsManager.RefreshSettingsIfNeeded] New settings ({0}) available. Refreshing settings...", timeStampFromServer);

                // Wraps RefreshSettings so that any exception escaping it is logged rather than
                // left unhandled on a thread-pool thread.
                WaitCallback refreshSettingAsync = (state) =>
                {
                    try
                    {
                        RefreshSettings();
                    }
                    catch (Exception e)
                    {
                        // RefreshSettings already logged the exception. Here we take the action to prevent the exception from being unobserved.
                        Logger.LogError("[SettingsManager.RefreshSettingsIfNeeded] Failed to refresh the settings: {0}", e.Message);
                    }
                };

                if (synchronous)
                {
                    refreshSettingAsync.Invoke(null /*no state*/);
                }
                else
                {
                    // Returns at once; the caller does not see the outcome, and overlapping
                    // refreshes are dropped by refreshInProgress.
                    ThreadPool.QueueUserWorkItem(refreshSettingAsync);
                }
            }
        }

        /// <summary>
        /// A second action with the same name replaces the first. The dictionary is not locked, so
        /// registration is meant to finish before refreshes start running actions.
        /// </summary>
        public void RegisterAction(IAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            if (action.Name == null)
            {
                throw new ArgumentException("action has no name");
            }
            this.registeredActions[action.Name] = action;
        }

        /// <summary>
        /// Init local setting from local cache file; 
        /// </summary>
        /// <returns>true if settings are loaded successfully; false otherwise.</returns>
        public bool InitFromLocalCache()
        {
            SettingCache invokerLocalCache = SettingCache.LoadFromCacheFile();
            if (invokerLocalCache == null)
            {
                return false;
            }

            lock (this)
            {
                // If there's already a cache created, it means we already pulled latest value from server,
                // just apply them
                if (this.cache != null)
                {
                    Logger.Log("[SettingManager.InitFromLocalCache] Can only apply local cache when no settings are already loaded.");
                    return false;
                }

                this.cache = invokerLocalCache;
                Logger.Log("[SettingManager.InitFromLocalCache] Settings loaded. LastModifiedUtc:{0}", invokerLocalCache.LastModifiedTimeUtc);
            }

            return this.SettingsLoaded;
        }

        /// <summary>
        /// Holds the lock across a possible network refresh, so other readers of the cache block
        /// until it finishes. The lock is reentrant, so the nested SettingsLoaded call inside
        /// RefreshSettings's logging does not deadlock.
        /// </summary>
        private SettingCache GetSettingCache()
        {
            lock (this)
            {
                // If cache previously hasn't been initialized, let's do it now
                if (this.cache == null || this.cacheInvalidated == true)
                {
                    // Cleared before refreshing, so a failed refresh still consumes the
                    // invalidation and the previous cache keeps being returned.
                    this.cacheInvalidated = false;
                    this.RefreshSettings();
                }

                if (this.cache == null)
                {
                    // Reached when the refresh failed or was skipped because another thread was
                    // refreshing and no cache existed yet.
                    throw new ApplicationException("Settings not yet retrieved.");
                }

                return this.cache;
            }
        }

        private void NotifySettingChanged()
        {
            if (this.SettingsChanged != null)
            {
                try
                {
                    this.SettingsChanged.Invoke(this, EventArgs.Empty);    
                }
                catch (Exception e)
                {
                    Logger.LogError("[SettingsManager.NotifySettingChanged] Exception when firing SettingsChanged event {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Runs the registered actions synchronously on the refreshing thread for the settings just
        /// installed; an action that is not registered is silently skipped.
        /// </summary>
        private void TakeActionsOnNewSettings()
        {
            if (this.cache == null)
            {
                return;
            }

            if (this.cache.SettingsFromBeacon.DesiredAgentState == AgentSettings.DesiredAgentState.Uninstalled)
            {
                IAction uninstallAction;
                if (this.registeredActions.TryGetValue("Uninstall", out uninstallAction))
                {
                    // The uninstall action receives no argument; it relies on the state alone.
                    uninstallAction.Execute(null);
                }
            }

            if (this.cache.SettingsFromBeacon.RemoteLogTransfer != null)
            {

                IAction remoteLogTransferAction;
                if (this.registeredActions.TryGetValue("RemoteLogTransfer", out remoteLogTransferAction))
                {
                    // The value is removed from the cached settings before Execute, so the
                    // in-memory settings, and anything later saved by WriteSettings, no longer
                    // carry it. If no action is registered, the value is kept.
                    var remoteLogTransferCopy = this.cache.SettingsFromBeacon.RemoteLogTransfer;
                    this.cache.SettingsFromBeacon.RemoteLogTransfer = null; // clear settings to avoid processing old/new value multiple times
                    remoteLogTransferAction.Execute(remoteLogTransferCopy);
                }
            }

        }

        /// <summary>
        /// Gets the settings, trigger the refresh if previously not retrieved. This refresh could lead to timeout... sadly.
        /// We need to reduce refresh event and move to background thread as much as possible.
        /// </summary>
        public AgentSettings.Settings Settings
        {
            // Any exception, including a failed refresh, yields a freshly built DefaultSettings
            // object, so each read can trigger a refresh attempt while no cache exists.
            get
            {
                try
                {
                    SettingCache cache = this.GetSettingCache();
                    return cache.SettingsFromBeacon;
                }
                catch
                {
                    // Fall back to default settings
                    return this.DefaultSettings;
                }
            }
        }

        /// <summary>
        /// HR integration is on when the settings carry Active Directory settings.
        /// </summary>
        public bool IsHRIntegrationEnabled()
        {
            // SettingsLoaded is tested first so that, with nothing loaded, the Settings getter is
            // not reached and no refresh is attempted.
            return SettingsLoaded && !string.IsNullOrEmpty(Settings.ActiveDirectorySettings);
        }

        /// <summary>
        /// The HR integration settings of the server: its ActiveDirectorySettings XML, read; null without.
        /// </summary>
        public object HrIntegrationSettings
        {
            get
            {
                // Unlike IsHRIntegrationEnabled, this does not check SettingsLoaded, so it may
                // trigger a refresh, and with nothing loaded it reads DefaultSettings.
                string xml = Settings.ActiveDirectorySettings;
                return string.IsNullOrEmpty(xml) ? null : DirectoryService.ActiveDirectorySettings.LoadSettings(xml);
            }
        }

        /// <summary>
        /// Gives each AD field the protection type the agent's information protection sets for
        /// one of its mapped properties.
        /// </summary>
        public static void ApplyInformationProtection(DirectoryService.ActiveDirectorySettings adSettings)
        {
            // Without loaded settings, or without InformationProtection fields, nothing is
            // changed.
            var fields = instance.SettingsLoaded ? instance.Settings.InformationProtection?.Fields : null;
            if (fields == null || adSettings.Fields == null)
                return;
            foreach (var field in adSettings.Fields)
            {
                // Takes the first protection entry whose Field matches, ignoring case, any
                // property from any mapping of the AD field. For example, mapping properties
                // {"mail","department"} and an entry {Field:"Department", Type:T} give the field
                // T. Fields with no mappings or no match keep their existing ProtectionType, and
                // entry order decides when several entries match.
                var match = fields.FirstOrDefault(f => field.Mappings != null && field.Mappings.SelectMany(m => m.GetMappingProperties())
                    .Any(p => string.Equals(p, f.Field, StringComparison.OrdinalIgnoreCase)));
                if (match != null)
                    field.ProtectionType = match.Type;
            }
        }

        /// <summary>
        /// Writes the current settings to the encrypted settings cache.
        /// </summary>
        public static void WriteSettings()
        {
            // Goes through the Settings property, so with nothing loaded it writes the default
            // settings to the cache file.
            SettingCache.SaveSettingsToFileNoThrow(instance.Settings);
        }

        /// <summary>
        /// Only inspects the cache and never triggers a refresh, which makes it the cheap guard to
        /// use before touching Settings.
        /// </summary>
        public bool SettingsLoaded
        {
            get
            {
                lock (this)
                {
                    return this.cache != null;
                }
            }
        }

        public DateTime? SettingsUpdatedTime
        {
            get
            {
                lock (this)
                {
                    // The nested SettingsLoaded call takes the same lock again, which Monitor
                    // allows on one thread.
                    return this.SettingsLoaded ? cache.LastModifiedTimeUtc : default(DateTime?);
                }
            }
        }
        /// <summary>
        /// Built anew on every read, so callers can change the result without affecting one
        /// another. DateSettingsUpdated is MinValue, so any real settings count as newer.
        /// </summary>
        public AgentSettings.Settings DefaultSettings
        {
            get
            {
                var defaultSettings = new Settings()
                {
                    DateSettingsUpdated = DateTime.MinValue,
                    ApplicationTracking = null,
                    NormalizationRules = null,
                    SNMP = new AgentSettings.Snmp()
                    {
                        Enabled = true,
                        Port = 161,

                        // Required:
                        Communities = new string[] { "public" },
                        Retries = 3,
                        TimeoutInMilliseconds = 2000,
                    },

                    JobTracking = new JobTracking()
                    {
                        IncludeDiagnosticDetail = false,
                        PageCounting = new PageCounting
                        {
                            PageCountSourceGlobal = PageCountSourceGlobal.UseHeuristics,
                        },
                        UserLookup = true,
                    },
                    DeviceMonitoring = new AgentSettings.DeviceMonitoring()
                    {
                        Mode = "Passive",
                    },

                    RemoteDiagnosticsControl = null,
                };

                return defaultSettings;
            }
        }

        /// <summary>
        /// Pairs one settings object with the XML strings rendered from it. The object is built
        /// once per load; only TakeActionsOnNewSettings changes its settings afterwards.
        /// </summary>
        private class SettingCache
        {

            /// <summary>
            /// Returns a new cache for new settings, or existingCache when there is no change or
            /// the fetch failed. It throws only when there was no previous cache and neither the
            /// server nor the file supplied settings.
            /// </summary>
            internal static SettingCache GetLatest(SettingCache existingCache)
            {
                using (var context = new ChannelOperationContext())
                {
                    if (existingCache != null)
                    {
                        // Lets the server answer NotModified; that outcome reaches the outer catch
                        // with context.StatusCode set, and existingCache is returned.
                        context.IfModifiedSince = existingCache.LastModifiedTimeUtc;
                    }

                    try
                    {
                        AgentSettings.Settings settings = null;
                        bool isBlueprintServerlessOperatingMode = LocalConfig.Current.IsBlueprintServerlessOperatingMode();
                        // Blueprint modes skip the server, the file and PostProcessSettings.
                        // Because a new object is built on every call, RefreshSettings always sees
                        // a change and runs actions and SettingsChanged each time.
                        if (LocalConfig.Current.IsBlueprintOperatingMode() || isBlueprintServerlessOperatingMode)
                        {
                            settings = new Settings();
                            settings.SchemaVersion = "1.0";
                            settings.ApplicationTracking = new ApplicationTracking();
                            settings.JobTracking = new JobTracking();
                            settings.NormalizationRules = "";
                            settings.SNMP = new AgentSettings.Snmp();
                            settings.DeviceMonitoring = new AgentSettings.DeviceMonitoring();

                            if (isBlueprintServerlessOperatingMode)
                            {
                                settings.SecurePullPrint = new AgentSettings.SecurePullPrint();
                                settings.SecurePullPrint.Enabled = true;
                            }

                            return new SettingCache(settings);
                        }
                        // Record necessary settings from response header
                        context.AfterReceivingResponse += ((response) =>
                        {
                            int protocolVersionFromResponse;

                            // Record recommended communication protocol version only when we have valid value and the value is not too high (to protect our client SDK)
                            string strProtocolVersion = response.Headers["X-EVRITRO-PREFERRED-PROTOCOL-VERSION"];

                            if (!String.IsNullOrEmpty(strProtocolVersion) && 
                                int.TryParse(strProtocolVersion, out protocolVersionFromResponse) &&
                                protocolVersionFromResponse != (int)LocalConfig.Current.ServerProtocolVersion &&
                                protocolVersionFromResponse <= Enum.GetValues(typeof(CommunicationProtocolVersion)).Cast<int>().Max()
                                )
                            {
                                LocalConfig.Current.ServerProtocolVersion = (CommunicationProtocolVersion)protocolVersionFromResponse;
                                Logger.Log("[SettingCache.GetLatest] Updating ServerProtocolVersion to {0}", LocalConfig.Current.ServerProtocolVersion);

                                // This function does an update only when changes are made
                                LocalConfig.Current.UpdateServerProtocolVersion();
                            }
                        });
                        
                        try
                        {
                            // Try to get settings from the server
                            settings = BeaconService.GetSettings(); // use [wcf/settings] endpoint to get settings
                            Logger.Log("[SettingCache.GetLatest] Successfully got settings from the server.");
                            SaveSettingsToFileNoThrow(settings);
                        }
                        catch
                        {
                            // Maybe it's a newly installed client, but we cannot even reach the server.... We can only fall back to local settings
                            if (existingCache == null)
                            {
                                Logger.Log("[SettingCache.GetLatest] Failed to get the latest settings, try falling back to 'settings.cache' file ...");
                                settings = LoadSettingsFromFileNoThrow();
                            }

                            // Rethrows the original server exception, which then reaches the outer
                            // catch.
                            if (settings == null)
                            {
                                // Cannot get from local file, and we don't have a new cache instance to fall back to. We have to throw.
                                throw;
                            }
                        }
                        // Runs only for newly obtained settings, from the server or the file
                        // fallback, before they are wrapped and returned.
                        PostProcessSettings(settings);
                        
                        // Since we have a brand new setting object, let's clear all the memcaches in blobclient.
                        MemCache.Default.Clear();

                        return new SettingCache(settings);
                    }
                    catch (Exception e)
                    {
                        // We only want to fall back to lastest-success settings when:
                        //  a) we had a previous successfull cache 
                        //  b) the failure reason is retrieving remote settings
                        if (existingCache != null)
                        {
                            // Both branches keep the previous cache; the status code only selects
                            // between an informational log and an error log.
                            if (context.StatusCode == System.Net.HttpStatusCode.NotModified)
                            {
                                Logger.Log("[SettingCache.GetLatest] Server says Not-Modified. Use the last settings.");
                            }
                            else
                            {
                                Logger.LogError("[SettingCache.GetLatest] Failed getting setting from server({0}). Use the last settings.", e.Message);
                            }
                        }
                        else
                        {
                            // With no previous cache there is nothing to fall back to, so
                            // RefreshSettings logs this exception as a warning.
                            throw;
                        }
                    }

                    // If no exception is thrown before this point, it means we successfully got new settings, but
                    // server returned 'not modified' header, which easily lead us to this point
                    return existingCache;
                }
            }


            /// <summary>
            /// Applies the same post-processing as the server path, so local overrides also take
            /// effect for settings loaded from the file.
            /// </summary>
            internal static SettingCache LoadFromCacheFile()
            {
                var invokerLocalCache = LoadSettingsFromFileNoThrow();
                if (invokerLocalCache == null)
                {
                    return null;
                }

                PostProcessSettings(invokerLocalCache);

                return new SettingCache(invokerLocalCache);
            }

            /// <summary>
            /// Order matters: Dump logs the values before overrides, and precompilation runs last
            /// so that an overridden ApplicationTracking is the one precompiled.
            /// </summary>
            private static void PostProcessSettings(AgentSettings.Settings settings)
            {
                Dump(settings);
                ApplyLocalOverrides(settings);
                PrecompileApplicationMapping(settings); // It should modify th settings.ApplicationTracking.DocumentNameMappings.Rules dictionary.
            }

            #region Process settings Files

            private static string SettingsCacheFilename
            {
                get { return Path.Combine(LocalConfig.Current.SettingsCachePath, "Settings.cache"); }
            }


            /// <summary>
            /// Creates the folder if needed and writes compressed JSON; any failure is only logged,
            /// so callers continue with the in-memory settings.
            /// </summary>
            internal static void SaveSettingsToFileNoThrow(AgentSettings.Settings settings)
            {
                try
                {
                    // Ensure we have write access to the folder
                    Utilities.EnsureFolderCreated(LocalConfig.Current.SettingsCachePath);
                    Utilities.JsonWriteToFile(SettingsCacheFilename, settings, true); // true, compress
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("[SettingCache.SaveSettingsToFileNoThrow] Exception: {0}", ex.Message);
                }
            }

            /// <summary>
            /// Returns null on any read or parse failure, including a missing file, which callers
            /// treat as no local settings.
            /// </summary>
            private static AgentSettings.Settings LoadSettingsFromFileNoThrow()
            {
                try
                {
                    return Utilities.JsonReadFromFile<AgentSettings.Settings>(SettingsCacheFilename);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("[SettingCache.LoadSettingsFromFileNoThrow] Exception: {0}", ex.Message);
                }

                return null;
            }

            /// <summary>
            /// An exception, including a null ApplicationTracking or DocumentNameMappings, is
            /// logged, and the settings are kept without precompiled mappings.
            /// </summary>
            private static void PrecompileApplicationMapping(AgentSettings.Settings settings)
            {
                try
                {
                    int mappingCount = settings.ApplicationTracking.DocumentNameMappings.Preprocess();
                    Logger.Log("[SettingCache.PrecompileApplicationMapping] Pre-compiled {0} application mappings.", mappingCount);
                }
                catch (Exception ex)
                {
                    Logger.LogError("[SettingCache.PrecompileApplicationMapping] Failed to pre-compile application mappings. {0}", ex.Message);
                }
            }

            /// <summary>
            /// Both override files are read before either is applied, so a failure in either one,
            /// including malformed normalizer XML, discards both and also skips the LocalConfig
            /// flags below, because the method returns early.
            /// </summary>
            private static void ApplyLocalOverrides(AgentSettings.Settings settings)
            {
                AgentSettings.Settings overrideSettings = null;
                string normalizerRule = null;
                try
                {
                    string settingsOverridesFile = Path.Combine(LocalConfig.Current.SettingsCachePath, "SettingsOverrides.txt");
                    string normalizerOverridesFile = Path.Combine(LocalConfig.Current.SettingsCachePath, "NormalizerSettings.xml");

                    if (File.Exists(settingsOverridesFile))
                    {
                        overrideSettings = Utilities.JsonDeserialize<AgentSettings.Settings>(File.ReadAllText(settingsOverridesFile));
                    }

                    if (File.Exists(normalizerOverridesFile))
                    {
                        normalizerRule = Utilities.StringReadFromFile(normalizerOverridesFile, null);
                        try
                        {
                            // Parsed only to check that the XML is well formed; the parsed element
                            // is discarded and the raw text is what gets applied.
                            XElement.Load(new StringReader(normalizerRule)); // Just validaing the format
                        }
                        catch
                        {
                            throw new Exception("Normalizer xml is not well-formatted");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning("[SettingCache.ApplyLocalOverrides] Exception in loading setting overrides: {0}", e.Message);
                    return;
                }

                if (overrideSettings != null)
                {
                    // These properties are never copied from the overrides file.
                    List<string> toBeIgnored = new List<string>
                    {
                        "Item",
                        "SchemaVersion",
                        "LastModifiedTimeUtc" /* Not having Serializable properties */
                    };

                    // Shallow, whole-property replacement: each readable and writable public
                    // property with a non-null value in the overrides file replaces the server
                    // value outright. For example, a file with only SNMP replaces just SNMP.
                    // Non-nullable value-type properties box to non-null, so they are always
                    // copied.
                    foreach (var property in typeof(Settings).GetProperties())
                    {
                        if (toBeIgnored.Contains(property.Name))
                        {
                            continue;
                        }
                        if (property.CanRead && property.CanWrite)
                        {
                            var propertyValue = property.GetValue(overrideSettings, null);
                            if (propertyValue != null)
                            {
                                property.SetValue(settings, propertyValue, null);
                                Logger.Log("[SettingCache.ApplyLocalOverrides] Local overrides applied to {0}.", property.Name);
                            }
                        }
                    }
                }

                // Applied after the property copy, so NormalizerSettings.xml wins over any
                // NormalizationRules set in SettingsOverrides.txt.
                if (normalizerRule != null)
                {
                    settings.NormalizationRules = normalizerRule;
                    Logger.Log("[SettingCache.ApplyLocalOverrides] Local NormalizationRules.xml overrides applied.");
                }

                // The LocalConfig flags can only switch these options on, never off, and only when
                // the server supplied an ActiveDirectoryScheduling object.
                if (settings.ActiveDirectoryScheduling != null) // May be null if server sync failed.
                {
                    if (LocalConfig.Current.ScheduledExportEnabled)
                    {
                        Logger.Log("[SettingCache.ApplyLocalOverrides] Registry override enabling scheduled export");
                        settings.ActiveDirectoryScheduling.Enabled = true;
                    }

                    if (LocalConfig.Current.MonitorDirectoryEnabled)
                    {
                        Logger.Log("[SettingCache.ApplyLocalOverrides] Registry override enabling auto upload");
                        settings.ActiveDirectoryScheduling.MonitorDirectoryForAutomaticUpload = true;
                    }
                }
            }

            #endregion Process settings Files

            /// <summary>
            /// Loads fresh templates from the assembly on every construction. In blueprint modes it
            /// returns before assigning BaseSettings, PrintTrackerSettings and PolicySettings, so
            /// those stay null. Otherwise the overlays edit the XElements in place before they are
            /// serialized, and an exception there propagates out to GetLatest.
            /// </summary>
            internal SettingCache(AgentSettings.Settings settingsFromBeacon)
            {
                this.SettingsFromBeacon = settingsFromBeacon;

                XElement baseSettingsXml = this.LoadFromResource("BaseSettings.xml");
                XElement printMonitorSettingsXml = this.LoadFromResource("PrintTrackerSettings.xml");
                XElement policySettingsXml = this.LoadFromResource("PolicySettings.xml");

                // Bail out early for blueprint
                if (LocalConfig.Current.IsBlueprintOperatingMode() || LocalConfig.Current.IsBlueprintServerlessOperatingMode())
                {
                    return;
                }

                // API maybe doesn't return everything, let's use the local version if it does not.
                this.OverlayPrintTrackerSettings(printMonitorSettingsXml);
                this.OverlayPolicySettings(policySettingsXml);

                // After that, we don't need to read settings from resource anymore, BaseSettings should be just empty string
                this.BaseSettings = baseSettingsXml.ToString();
                this.PrintTrackerSettings = printMonitorSettingsXml.ToString();
                this.PolicySettings = policySettingsXml.ToString();
            }

            public AgentSettings.Settings SettingsFromBeacon { get; private set; }

            /// <summary>
            /// Feeds the If-Modified-Since header in GetLatest and the timestamp comparison in
            /// RefreshSettingsIfNeeded.
            /// </summary>
            public DateTime LastModifiedTimeUtc
            {
                get { return this.SettingsFromBeacon.DateSettingsUpdated; }
            }
            /// <summary>
            /// Logs each section of the settings. The two large strings are logged only as
            /// "(empty)" or "...", and the enabled flags of optional sections as empty when the
            /// section is null.
            /// </summary>
            internal static void Dump(AgentSettings.Settings settings)
            {
                Logger.Log("[SettingCache.Dump] Settings.JobTracking: {0}", settings.JobTracking);
                Logger.Log("[SettingCache.Dump] Settings.ApplicationTracking: {0}", settings.ApplicationTracking);
                Logger.Log("[SettingCache.Dump] Settings.SNMP: {0}", settings.SNMP);
                Logger.Log("[SettingCache.Dump] Settings.DeviceMonitoring: {0}", settings.DeviceMonitoring);
                Logger.Log("[SettingCache.Dump] Settings.InformationProtection: {0}", settings.InformationProtection);
                Logger.Log("[SettingCache.Dump] Settings.PortCorrectionTool: {0}", settings.PortCorrectionTool);
                Logger.Log("[SettingCache.Dump] Settings.HrExportSettings: {0}", String.IsNullOrEmpty(settings.ActiveDirectorySettings) ? "(empty)" : "...");
                Logger.Log("[SettingCache.Dump] Settings.NormalizerRules: {0}", string.IsNullOrEmpty(settings.NormalizationRules) ? "(empty)" : "...");
                Logger.Log("[SettingCache.Dump] Settings.ActiveDirectoryScheduling: {0}", settings.ActiveDirectoryScheduling);
                Logger.Log("[SettingCache.Dump] Settings.DesiredAgentState: {0}", settings.DesiredAgentState);
                Logger.Log("[SettingCache.Dump] Settings.RemoteLogTransfer: {0}", settings.RemoteLogTransfer);
                Logger.Log("[SettingCache.Dump] Settings.RemoteDiagnosticsControl: {0}", settings.RemoteDiagnosticsControl);
                Logger.Log("[SettingCache.Dump] Settings.SecurePullPrint.Enabled: {0}", settings.SecurePullPrint?.Enabled);
                Logger.Log("[SettingCache.Dump] Settings.DirectPrint.Enabled: {0}", settings.DirectPrint?.Enabled);
                Logger.Log("[SettingCache.Dump] Settings.PolicyPrint.Enabled: {0}", settings.PolicyPrint?.Enabled);
            }

            /// <summary>
            /// Patches the print tracker template from the server's application and job tracking
            /// settings. Each lookup uses First, which throws InvalidOperationException if the
            /// template lacks the element. Null lists become empty elements, because XElement
            /// ignores null content; for example, Exclusions ["a.exe"] renders as an Exclusions
            /// element holding one App element with Name="a.exe".
            /// </summary>
            private void OverlayPrintTrackerSettings(XElement printTrackerSettingsXml)
            {
                var printTrackerNameSpace = printTrackerSettingsXml.Name.Namespace;

                // Overlay AppTracking
                var appTracker = this.SettingsFromBeacon.ApplicationTracking;
                if (appTracker != null && appTracker.Injection != null)
                {
                    var xmlAppTrackerNode = printTrackerSettingsXml.Elements().First(el => el.Name.LocalName == "AppTracking");

                    xmlAppTrackerNode.ReplaceWith(
                        new XElement(printTrackerNameSpace + "AppTracking",
                            new XElement(printTrackerNameSpace + "Enabled", appTracker.Injection.Enabled),
                            new XElement(printTrackerNameSpace + "Exclusions", appTracker.Injection.Exclusions?.Select<string, XElement>((excl) => new XElement(printTrackerNameSpace + "App", new XAttribute("Name", excl)))),
                            new XElement(printTrackerNameSpace + "Inclusions", appTracker.Injection.Inclusions?.Select<string, XElement>((excl) => new XElement(printTrackerNameSpace + "App", new XAttribute("Name", excl))))
                        )
                    );
                }
                else
                {
                    // With no Injection data, the template's own AppTracking element stays in
                    // place.
                    Logger.LogError("[SettingCache.OverlayPrintTrackerSettings] ApplicationTracking.ApplicationTrackingInjection is missing.");
                }

                // Overlay JobTracking
                var jobTracker = this.SettingsFromBeacon.JobTracking;
                // Without Workstation injection data, the Profiler element and the page counting
                // overrides are left exactly as in the template, with no log entry.
                if (jobTracker != null
                    && jobTracker.Workstation != null
                    && jobTracker.Workstation.Injection != null)
                {
                    var xmlProfilerNode = printTrackerSettingsXml.Elements().First(el => el.Name.LocalName == "Profiler");
                    // Appends an Injection element to Profiler rather than replacing an existing
                    // one.
                    xmlProfilerNode.Add(new XElement(printTrackerNameSpace + "Injection",
                        new XElement(printTrackerNameSpace + "GlobalOptions", jobTracker.Workstation.Injection.GlobalOptions),
                        new XElement(printTrackerNameSpace + "HookFlags", jobTracker.Workstation.Injection.HookFlags),
                        new XElement(printTrackerNameSpace + "HookFlagsIPP", jobTracker.Workstation.Injection.HookFlagsIPP))
                    );

                    // Overlay page counting settings
                    if (jobTracker.PageCounting != null)
                    {
                        var xmlAppProfilerControlTask = printTrackerSettingsXml.Elements().First(el => el.Name.LocalName == "ProfilerControlTask");

                        // Replaces the whole PageCountSourceOverrides element, writing the global
                        // source as its integer enum value, followed by one element per driver
                        // name in each override list.
                        xmlAppProfilerControlTask.Elements().First(el => el.Name.LocalName == "PageCountSourceOverrides")
                        .ReplaceWith(new XElement(printTrackerNameSpace + "PageCountSourceOverrides",
                            new XElement(printTrackerNameSpace + "PageCountSourceGlobal", (int)jobTracker.PageCounting.PageCountSourceGlobal),
                            new XElement(printTrackerNameSpace + "DriverOverrides",
                                new XElement(printTrackerNameSpace + "Heuristics", jobTracker.PageCounting.DriverOverrides.Heuristics?.Select<string, XElement>(driver => new XElement(printTrackerNameSpace + "HeuristicsDriver", driver))),
                                new XElement(printTrackerNameSpace + "PageCounter", jobTracker.PageCounting.DriverOverrides.PageCounter?.Select<string, XElement>(driver => new XElement(printTrackerNameSpace + "PageCounterDriver", driver))),
                                new XElement(printTrackerNameSpace + "Windows", jobTracker.PageCounting.DriverOverrides.Windows?.Select<string, XElement>(driver => new XElement(printTrackerNameSpace + "WindowsDriver", driver)))
                                )
                            )
                        );
                    }

                }

            }

            /// <summary>
            /// Can only switch policy printing on. When PolicyPrint is null or disabled, the
            /// template's Enabled value is kept.
            /// </summary>
            private void OverlayPolicySettings(XElement policySettingsXml)
            {
                var policySettingsNameSpace = policySettingsXml.Name.Namespace;

                // Overlay the PolicySettings.xml, overwrite <Enabled> in the <General> node from beacon's policy settings
                var policyPrint = this.SettingsFromBeacon.PolicyPrint;

                if (policyPrint?.Enabled ?? false)
                {
                    policySettingsXml
                        .Element(policySettingsNameSpace + "General")
                        .Element(policySettingsNameSpace + "Enabled")
                        .Value = "true";
                }
            }

            public string BaseSettings { get; private set; }
            public string PrintTrackerSettings { get; private set; }

            /// <summary>
            /// Read from the settings object rather than rendered, so it reflects any
            /// NormalizerSettings.xml override and is available in blueprint modes too.
            /// </summary>
            public string NormalizerSettings
            {
                get
                {
                    return this.SettingsFromBeacon.NormalizationRules;
                }
            }

            public string PolicySettings { get; private set; }

            /// <summary>
            /// Load embedded resource files, return the XElement (by first call XElement.Load()) so that calling site can
            /// overlay data from SettingsFromBeacon
            /// </summary>
            /// <param name="name"></param>
            /// <returns></returns>
            private XElement LoadFromResource(string name)
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = assembly.GetManifestResourceNames().First(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));

                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                {
                    return XElement.Load(reader);
                }
            }
        }
    }
}
