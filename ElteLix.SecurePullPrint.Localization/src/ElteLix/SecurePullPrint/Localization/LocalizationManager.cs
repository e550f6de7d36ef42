/*
 * Serves localized message text from a resource set held in memory. Reload builds that set from
 * the embedded ResourceSet.json, then merges in an override file from the spooler's app-data
 * folder. FormatMessage resolves a key by exact culture, then neutral culture, then invariant, and
 * fills {{name}} placeholders. SaveResource writes the override file and pulses a named global
 * event. The Default instance waits on that event, reloads when signalled, and registers its wait
 * again after each run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Localization
{
    public sealed class LocalizationManager : IDisposable
    {
        /// <summary>
        /// The private constructor loads the strings and starts listening for refresh signals.
        /// </summary>
        public static readonly LocalizationManager Default = new LocalizationManager();

        /// <summary>
        /// The "Global\" prefix puts the event in the machine-wide namespace, so processes in other
        /// sessions can open the same event.
        /// </summary>
        public const string RefreshEventName = "Global\\SPP-E3A848B4-6F69-43AD-BCBE-532C70106F8E";

        private const string ResourceSetFilename = "ResourceSet.json";

        /// <summary>
        /// Matches a double-brace token with no braces inside, such as "{{user}}".
        /// </summary>
        private static Regex PlaceHolderReplacement = new Regex("{{[^{}]+}}");

	    private LocalizationResourceSet localizationResourceSet;
        private RegisteredWaitHandle registeredWaitHandle;
        private EventWaitHandle refreshEvent;

        /// <summary>
        /// Read once from the UI culture when the instance is created; later culture changes are
        /// not followed.
        /// </summary>
        public string DefaultLanguage = CultureInfo.CurrentUICulture.Name;

		private LocalizationManager()
		{
			// Runs Reload and then registers the wait; a failed load is logged rather than thrown.
			OnRefresh(null, false);
		}

        public LocalizationManager(string json)
        {
            // This instance uses only the given JSON. It never merges an override or listens for
            // the refresh event, so Dispose has nothing to release.
            this.localizationResourceSet = JsonConvert.DeserializeObject<LocalizationResourceSet>(json);
        }

        /// <summary>
        /// Get the path to the current ResourceSet.json ($AppData\Localization\ResourceSet.json)
        /// </summary>
        public string ResourceOverridePath => this.GetResourceOverridePath();

        /// <summary>
        /// The LastModified time of the current ResourceSet.
        /// Use this to check if a newer string resource is available.
        /// </summary>
        public DateTimeOffset? LastModified => this.localizationResourceSet.LastModified;

        /// <summary>
        /// Save the override ResourceSet.json to file and notify Spooler for push down.
        /// </summary>
        public void SaveResource(LocalizationResourceSet resource)
        {
            if (resource == null) throw new ArgumentNullException(nameof(resource));

            var overridePath = this.ResourceOverridePath;
            // If the path lookup failed, GetResourceOverridePath returned null and
            // GetDirectoryName gives null, so the method stops here before writing anything.
            var folder = Path.GetDirectoryName(overridePath) ?? throw new InvalidOperationException("ResourceOverridePath cannot be null");
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}

			// Replaces the whole file; override and embedded sets are merged only later, in
			// Reload.
			File.WriteAllText(overridePath, JsonConvert.SerializeObject(resource));

            Logger.Log("[LocalizationManager.SaveResource] Resource set saved. Entries:{0} Version:{1}",
				resource.Maps?.Count,
				resource.LastModified);

			try
			{
                // Send event to notify Spooler to reload ResourceSet
                if (EventWaitHandle.TryOpenExisting(RefreshEventName, out EventWaitHandle refreshEvent))
                {
                    // Pulses the manual-reset event: Set wakes every waiter, including this
                    // process's own registered wait, and Reset clears it so later waits block
                    // again. If opening or signalling fails, nothing is reported, and the file is
                    // still picked up at the next Reload.
                    refreshEvent.Set();
                    Thread.Sleep(10);
                    refreshEvent.Reset();
                }
			}
			catch
			{
            }
        }

        /// <summary>
        /// Get localized message with optional place holder substitution.
        /// </summary>
        public string FormatMessage(string messageId,
            IDictionary<string, string> parameters = null)
        {
            return this.FormatMessage(messageId, this.DefaultLanguage, parameters);
        }

		public string FormatMessage(
			string messageId,
			string culture,
			IDictionary<string, string> parameters)
		{
			try
			{
				// A key missing from Maps throws KeyNotFoundException, which the catch below turns
				// into returning messageId.
				var map = this.localizationResourceSet.Maps[messageId];

				// Look for exact culture
				string message = null;
				if (!map.TryGetValue(culture, out message))
				{
					// Look for neutral culture
					culture = culture.Split('-').First();
					// For example, "fr-CA" falls back to "fr", then to the "" invariant entry, and
					// finally to messageId itself.
					if (!map.TryGetValue(culture, out message))
					{
						// Missing English entries are not logged, only other languages.
						if (!culture.StartsWith("en"))
						{
							Logger.Log(
								"[MessageLocalization.FormatMessage] Not message found for {0} in language '{1}'.",
								messageId,
								culture);
						}

						// Look for the invariant culture
						if (!map.TryGetValue("", out message))
						{
							Logger.Log(
								"[MessageLocalization.FormatMessage] Not message found for '{0}'",
								messageId);
							message = messageId;
						}
					}
				}

				// With the parameters {user: "Ann"}, "Hi {{user}} {{x}}" becomes "Hi Ann {{x}}":
				// placeholders with no matching parameter are left as they are.
				return parameters == null
						? message
						: PlaceHolderReplacement.Replace(message, match =>
								{
									// Trim strips every brace at both ends, so "{{user}}" yields
									// the name "user".
									var name = match.Groups[0].Value.Trim('{', '}');
									if (!parameters.ContainsKey(name))
									{
										return match.Groups[0].Value;
									}

									return parameters[name];
								});
			}
			catch (Exception ex)
			{
				Logger.LogError("[MessageLocalization.FormatMessage] Fall back to messageId due to exception: {0}", ex.Message);
				return messageId;
			}
		}

		public void Reload()
		{
			// Step 1. Read the embedded resource
			var json = ReadManifestResource(ResourceSetFilename);
			// A missing embedded resource makes ReadManifestResource throw. That exception leaves
			// Reload without changing the current set and is logged by OnRefresh.
			var resourceSet = JsonConvert.DeserializeObject<LocalizationResourceSet>(json);

			Logger.Log(
				"[LocalizationManager.Reload] Embedded ResourceSet loaded. Entries:{0} Version:{1}",
				resourceSet.Maps?.Count,
				resourceSet.LastModified);

            // Step 2. Merge in ResourceSet override
			try
			{
                var overridePath = this.ResourceOverridePath;
                if (overridePath != null && File.Exists(overridePath))
                {
                    var rsOverrideJson = File.ReadAllText(overridePath);
                    var rsOverride = JsonConvert.DeserializeObject<LocalizationResourceSet>(rsOverrideJson);

                    Logger.Log(
                        "[LocalizationManager.Reload] ResourceSet.json loaded. Entries:{0} Version:{1}",
                        rsOverride?.Maps?.Count,
                        rsOverride?.LastModified);

                    // Any failure while reading or merging the override is swallowed, so the
                    // embedded set alone is published.
                    MergeResourceSet(resourceSet, rsOverride);
                }
			}
			catch
			{
			}

			// Published only once merged, so FormatMessage on other threads never reads a set
			// that is being changed.
			this.localizationResourceSet = resourceSet;
		}

		/// <summary>
		/// Dispose this instance of the Localization Manager
		/// </summary>
		public void Dispose()
		{
			// Passing null means no handle is signalled when the wait is unregistered.
			this.registeredWaitHandle?.Unregister(null) ;
			this.refreshEvent?.Dispose();
		}

		private string GetResourceOverridePath()
		{
			try
			{
				// A failure here yields null, which Reload skips and SaveResource rejects.
				return Path.Combine(
					CoreConfiguration.SpoolerServiceAppDataFolder,
                    "Localization",
                    LocalizationManager.ResourceSetFilename);
			}
			catch (Exception ex)
			{
				Logger.LogError("[LocalizationManager.GetResourceOverridePath] Return null due to an exception: {0}", ex.Message);
				return null;
			}
        }

        /// <summary>
        /// Its signature fits the thread-pool wait callback. The finally block registers again
        /// after every run, because each registration fires only once.
        /// </summary>
        private void OnRefresh(object state, bool timeout)
		{
			try
			{
                this.Reload();
			}
			catch(Exception ex)
			{
				Logger.LogError(ex, "[LocalizationManager.OnRefresh]");
			}
			finally
			{
				this.RegisterWaitForRefreshEvent();
			}
		}

		private void RegisterWaitForRefreshEvent()
		{
			try
			{
				// Drops the previous registration before a new one is made.
				this.registeredWaitHandle?.Unregister(null);

				// Create the global refresh event
				if (this.refreshEvent == null)
				{
                    this.refreshEvent = OpenRefreshEvent();
                }
				else
				{
                    // On a re-registration, this waits so that SaveResource's Reset (about 10 ms
                    // after Set) has likely run. A new wait on a manual-reset event that is still
                    // set would fire again at once.
                    Thread.Sleep(100);
                }

                // Register event callback
				this.registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(this.refreshEvent, OnRefresh, null, Timeout.Infinite, true);
			}
			catch
			{
                // Exception: just swallow
			}
		}

        private static EventWaitHandle OpenRefreshEvent()
        {
            // Grants full control to the World SID, so processes running under other accounts can
            // open and signal the event.
            var eventRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);

            var eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.AddAccessRule(eventRule);

            // Creates the event unset and manual-reset, or opens it if it already exists; whether
            // it was created is ignored.
            return new EventWaitHandle(false, EventResetMode.ManualReset, RefreshEventName, out bool _, eventSecurity);
        }

        private static string ReadManifestResource(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Matches by suffix because manifest resource names carry a namespace prefix. First
            // throws if no resource matches.
            var resourceName = assembly.GetManifestResourceNames().First(x => x.EndsWith(name));

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

		// Changes baseSet in place, so Reload calls it only on a set it has not published yet.
        private static void MergeResourceSet(LocalizationResourceSet baseSet, LocalizationResourceSet overrides)
        {
            // When the override has no entries, the base set keeps its own LastModified.
            if (overrides?.Maps?.Count == 0)
            {
                return;
            }

            foreach (var x in overrides.Maps)
            {
                // Overrides work per culture. A base entry A {en: "Hi", fr: "Salut"} merged with
                // an override A {en: "Hello"} becomes {en: "Hello", fr: "Salut"}.
                if (baseSet.Maps.ContainsKey(x.Key))
                {
                    var lookup = baseSet.Maps[x.Key];
                    foreach (var y in x.Value)
                    {
                        lookup[y.Key] = y.Value;
                    }
                }
                else
                {
                    // Keys that exist only in the override are added with the override's culture
                    // map.
                    baseSet.Maps[x.Key] = x.Value;
                }
            }

            // LastModified then reports the override's version, not the embedded one.
            baseSet.LastModified = overrides.LastModified;
        }
    }
}
