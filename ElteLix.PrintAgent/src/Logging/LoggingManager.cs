/*
 * Mirrors the agent's logging settings into the machine's registry tracing configuration. Start
 * creates a single instance, which applies the settings once if they are already loaded and again
 * on every SettingsChanged event. ReadSettings picks a service level and an injected level.
 * ChangeLogging writes both into the profiler subkeys under two parent keys, in both the native
 * and the Wow6432Node Tracing trees. For each matching subkey, EnableProperty or ControlProperty,
 * FilterMask and DefaultControlProperty are compared with the stored values and written only when
 * they differ.
 */
using Microsoft.Win32;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using System;
using SolmeLio.SerilogUtilities;
using ElteLix.Library;

namespace ElteLix.PrintAgent.Logging
{
    internal class LoggingManager
    {
        [Flags]
        private enum ECategory
        {
            KCategoryDefault = 1,
            KCategoryPS = 0x00010000,
            KCategoryPSCom = 0x00020000
        }

        /// <summary>
        /// KFilterAll is the two filter bits combined, 1 | 2 = 3, and is the FilterMask written to
        /// each processed subkey.
        /// </summary>
        private enum EFilter
        {
            KFilterCategory = 1,
            KFilterType = 2,
            KFilterAll = 3
        };

        /// <summary>
        /// KShowAll ORs all six option bits: 1+2+4+8+16+32 = 63.
        /// </summary>
        [Flags]
        private enum EOption
        {
            KShowTime = 1,
            KShowProcess = 2,
            KShowThread = 4,
            KShowCategory = 8,
            KShowType = 16,
            KShowSource = 32,
            KShowAll = ((KShowTime | KShowProcess) | KShowThread) | (KShowCategory | KShowType | KShowSource)
        };

        /// <summary>
        /// Bits combined into the ControlProperty and DefaultControlProperty values; for example
        /// Info maps to Error|Warning|Info = 1+2+4 = 7, and Trace adds Debug for 15.
        /// </summary>
        [Flags]
        private enum EType
        {
            KTypeError = 1,
            KTypeWarning = 2,
            KTypeInfo = 4,
            KTypeDebug = 8
        };

        /// <summary>
        /// Settings are read right away only when they are already loaded; otherwise the first
        /// SettingsChanged event applies them. After that, every settings change rewrites the
        /// registry again.
        /// </summary>
        private LoggingManager()
        {
            Log.ReportDebug(DebugLevel.KTraceDetail, "[LoggingManager] Initializing and listening for SettingsChanged events.");

            if (SettingsManager.Instance.SettingsLoaded)
            {
                ReadSettings();
            }

            SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
        }

        /// <summary>
        /// A second call finds _instance already set and does nothing, so OnSettingsChanged is
        /// subscribed only once.
        /// </summary>
        public static void Start()
        {
            // Just initializes this class, to get it to listen for changes 
            // in the settings, and act on them
            if (_instance == null)
            {
                _instance = new LoggingManager();
            }
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            ReadSettings();
        }

        private void ReadSettings()
        {
            // On macOS the service level is forced to Error. Elsewhere a missing
            // RemoteDiagnosticsControl yields null, which becomes default(LoggingLevel) when
            // written.
            var newServiceLogLevel = Utilities.MacOS ? LoggingLevel.Error : SettingsManager.Instance.Settings.RemoteDiagnosticsControl?.ServiceLoggingLevel;
            // The injected level is kept only when the current one is None; otherwise Error is
            // used. The field starts null, so the first pass picks Error, and ChangeLogging then
            // stores Error as the current value.
            var newInjectedLogLevel = (_currentInjectedLoggingLevel?.ToString()?.ToLower() == "none") ? _currentInjectedLoggingLevel : LoggingLevel.Error;

            ChangeLogging(newServiceLogLevel, newInjectedLogLevel);
        }

        #region Registry Change methods

        /// <summary>
        /// The second call passes the levels in swapped order because the string overload writes
        /// its first level to the native Tracing key and its second to the Wow6432Node key, so each
        /// parent key's native view gets its own level and its 32-bit view gets the other one. The
        /// &amp;= operator evaluates both calls even if the first fails, and the current levels are
        /// stored whatever the result.
        /// </summary>
        private bool ChangeLogging(LoggingLevel? serviceLoggingLevel, LoggingLevel? injectedLoggingLevel)
        {
            Log.ReportDebug(DebugLevel.KTraceDetail, "ChangeLoggingLevel(serviceLoggingLevel={0}, injectedLoggingLevel={1}", serviceLoggingLevel?.ToString() ?? "NULL", injectedLoggingLevel?.ToString() ?? "NULL");

            bool result = true;
            result &= ChangeLoggingUnderKey(ProfilerSerilogLogger.SppServiceParentKeyName, serviceLoggingLevel, injectedLoggingLevel);
            result &= ChangeLoggingUnderKey(ProfilerSerilogLogger.SppInjectedParentKeyName, injectedLoggingLevel, serviceLoggingLevel);

            _currentServiceLoggingLevel = serviceLoggingLevel;
            _currentInjectedLoggingLevel = injectedLoggingLevel;

            return result;
        }

        /// <summary>
        /// Both Tracing roots are opened writable. A root that cannot be opened is passed on as
        /// null, which makes the result false. A null level becomes default(LoggingLevel) through
        /// GetValueOrDefault.
        /// </summary>
        private bool ChangeLoggingUnderKey(string parentKeyName, LoggingLevel? serviceLoggingLevel, LoggingLevel? injectedLoggingLevel)
        {
            bool result = true;

            using (RegistryKey tracingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Tracing", true))
            {
                result &= ChangeLoggingUnderKey(tracingKey, parentKeyName, serviceLoggingLevel.GetValueOrDefault());
            }
            using (RegistryKey wowTracingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Tracing", true))
            {
                result &= ChangeLoggingUnderKey(wowTracingKey, parentKeyName, injectedLoggingLevel.GetValueOrDefault());
            }

            return result;
        }

        /// <summary>
        /// Returns false when logRegistry or the parent key is missing, and true otherwise, even
        /// when no subkey matched. Debug messages are written only for the service parent key.
        /// </summary>
        private bool ChangeLoggingUnderKey(RegistryKey logRegistry, string parentKeyName, LoggingLevel loggingLevel)
        {
            if (logRegistry != null)
            {
                using (RegistryKey loggingKey = logRegistry.OpenSubKey(parentKeyName, true))
                {
                    if (loggingKey != null)
                    {
                        foreach (string subKeyName in loggingKey.GetSubKeyNames())
                        {
                            if (IsProfilerKey(subKeyName))
                            {
                                using (RegistryKey subKey = loggingKey.OpenSubKey(subKeyName, true))
                                {
                                    if (subKey != null)
                                    {
                                        // Page-counter subkeys get an on/off EnableProperty
                                        // instead of ControlProperty, but they still get the
                                        // FilterMask and DefaultControlProperty updates below.
                                        if (IsPageCounterKey(subKeyName))
                                        {
                                            // Page counters are on only for Debug and Trace;
                                            // Error, Info and None turn them off.
                                            bool logPageCounters = (loggingLevel == LoggingLevel.Debug) || (loggingLevel == LoggingLevel.Trace);
                                            // A missing value reads as false, so it is written
                                            // only when counters must be enabled.
                                            if (ReadBoolRegValue(subKey, "EnableProperty", false) != logPageCounters)
                                            {
                                                subKey.SetValue("EnableProperty", logPageCounters, RegistryValueKind.DWord);

                                                if (parentKeyName == ProfilerSerilogLogger.SppServiceParentKeyName)
                                                {
                                                    Log.ReportDebug(DebugLevel.KTraceLowLevelDebug, "Changing logging for HK_LM\\{0}\\{1} to {2} (PageCounters={3})", parentKeyName, subKeyName, loggingLevel, logPageCounters);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A missing ControlProperty stays null, so any mapped
                                            // level counts as a change and is written.
                                            int? prevControlProperty = null;
                                            if (subKey.GetValue("ControlProperty") != null)
                                            {
                                                prevControlProperty = (int)subKey.GetValue("ControlProperty");
                                            }
                                            int? newControlProperty = null;
                                            // Info and Debug map to the same mask, 7, and None
                                            // maps to 0; a level not listed leaves
                                            // newControlProperty null.
                                            switch (loggingLevel)
                                            {
                                                case LoggingLevel.Error:
                                                    newControlProperty = (int)EType.KTypeError;
                                                    break;

                                                case LoggingLevel.Info:
                                                    newControlProperty = (int)(EType.KTypeError | EType.KTypeWarning | EType.KTypeInfo);
                                                    break;

                                                case LoggingLevel.Debug:
                                                    newControlProperty = (int)(EType.KTypeError | EType.KTypeWarning | EType.KTypeInfo);
                                                    break;

                                                case LoggingLevel.Trace:
                                                    newControlProperty = (int)(EType.KTypeError | EType.KTypeWarning | EType.KTypeInfo | EType.KTypeDebug);
                                                    break;

                                                case LoggingLevel.None:
                                                    newControlProperty = 0;
                                                    break;
                                            }

                                            if (prevControlProperty != newControlProperty)
                                            {
                                                subKey.SetValue("ControlProperty", newControlProperty, RegistryValueKind.DWord);
                                                if (parentKeyName == ProfilerSerilogLogger.SppServiceParentKeyName)
                                                {
                                                    Log.ReportDebug(DebugLevel.KTraceLowLevelDebug, "Changing logging for HK_LM\\{0}\\{1} to {2} (SppTracing{3})", parentKeyName, subKeyName, loggingLevel, (System.Nullable<EType>)newControlProperty);
                                                }
                                            }
                                        }

                                        // EFilter has three members, so its value count is 3,
                                        // equal to KFilterAll. A stored FilterMask of 3 is left
                                        // alone; any other value, including a missing one read as
                                        // 0, is rewritten to 3.
                                        var enums = Enum.GetValues(typeof(EFilter));

                                        int prevFilterMask = ReadIntRegValue(subKey, "FilterMask", 0);
                                        int newFilterMask = (int)EFilter.KFilterAll;
                                        if (enums.Length != prevFilterMask)
                                        {
                                            subKey.SetValue("FilterMask", newFilterMask, RegistryValueKind.DWord);

                                            if (parentKeyName == ProfilerSerilogLogger.SppServiceParentKeyName)
                                            {
                                                Log.ReportDebug(DebugLevel.KTraceLowLevelDebug, "Changing logging for HK_LM\\{0}\\{1} to {2} (FilterMask={3})", parentKeyName, subKeyName, loggingLevel, (EFilter)newFilterMask);
                                            }
                                        }

                                        int? prevDefaultControlProperty = null;

                                        if ((IsProfilerKey(subKeyName)) && (subKey.GetValue("DefaultControlProperty") != null))
                                        {
                                            prevDefaultControlProperty = (int)subKey.GetValue("DefaultControlProperty");
                                        }
                                        else if (!IsProfilerKey(subKeyName))
                                        {
                                            prevDefaultControlProperty = (int)subKey.GetValue("DefaultControlProperty");
                                        }

                                        int? newDefaultControlProperty = null;

                                        // Uses the same mapping as ControlProperty, except that
                                        // any other level, None included, falls back to Error (1)
                                        // instead of 0.
                                        if (IsProfilerKey(subKeyName))
                                        {
                                            switch (loggingLevel)
                                            {
                                                case LoggingLevel.Error:
                                                    newDefaultControlProperty = (int)EType.KTypeError;
                                                    break;

                                                case LoggingLevel.Info:
                                                    newDefaultControlProperty = (int)(EType.KTypeError | EType.KTypeWarning | EType.KTypeInfo);
                                                    break;

                                                case LoggingLevel.Debug:
                                                    newDefaultControlProperty = (int)(EType.KTypeError | EType.KTypeWarning | EType.KTypeInfo);
                                                    break;

                                                case LoggingLevel.Trace:
                                                    newDefaultControlProperty = (int)(EType.KTypeError | EType.KTypeWarning | EType.KTypeInfo | EType.KTypeDebug);
                                                    break;

                                                default:
                                                    newDefaultControlProperty = (int)EType.KTypeError;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            newDefaultControlProperty = 1;
                                        }

                                        if (prevDefaultControlProperty != newDefaultControlProperty)
                                        {
                                            subKey.SetValue("DefaultControlProperty", newDefaultControlProperty, RegistryValueKind.DWord);

                                            if (parentKeyName == ProfilerSerilogLogger.SppServiceParentKeyName)
                                            {
                                                Log.ReportDebug(DebugLevel.KTraceLowLevelDebug, "Changing logging for HK_LM\\{0}\\{1} to {2} (DefaultControlProperty={3})", parentKeyName, subKeyName, loggingLevel, (EType)newDefaultControlProperty);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The GUID alternative uses ==, which is ordinal and case-sensitive, so the same GUID in
        /// other letter case matches only if ProfilerSerilogLogger.IsProfilerKey accepts it.
        /// </summary>
        private bool IsProfilerKey(string keyName)
        {
            // Unexpected? Not included in sppServices
            return (ProfilerSerilogLogger.IsProfilerKey(keyName) || (keyName == "{17160a56-b794-5e48-86d1-a0cf6ffccdf0}"));
        }

        private static bool IsPageCounterKey(string keyName)
        {
            return ProfilerSerilogLogger.IsPageCounterKey(keyName);
        }

        #endregion Registry Change methods

        /// <summary>
        /// A missing value yields defaultValue as 1 or 0, and any nonzero stored number reads as
        /// true. The cast needs a DWORD, because a boxed value of another kind throws
        /// InvalidCastException.
        /// </summary>
        private static bool ReadBoolRegValue(RegistryKey registry, string keyName, bool defaultValue)
        {
            return (int)registry.GetValue(keyName, (defaultValue ? 1 : 0)) != 0;
        }

        /// <summary>
        /// Uses the same cast as ReadBoolRegValue: a missing value returns defaultValue, and a
        /// non-DWORD value throws InvalidCastException.
        /// </summary>
        private static int ReadIntRegValue(RegistryKey registry, string keyName, int defaultValue)
        {
            return (int)registry.GetValue(keyName, defaultValue);
        }

        /// <summary>
        /// Set once by Start and never cleared; the instance never unsubscribes from
        /// SettingsChanged.
        /// </summary>
        private static LoggingManager _instance;

        private LoggingLevel? _currentServiceLoggingLevel;
        /// <summary>
        /// ReadSettings reads this to decide whether the injected level stays None. ChangeLogging
        /// writes both fields after the registry update.
        /// </summary>
        private LoggingLevel? _currentInjectedLoggingLevel;
    }
}
