using ElteLix.PrintAgent.PrintTracker.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Represents the tunable settings of the ElteLix Profiler stored in the server's Windows Registry.
    /// </summary>
    static class Settings
    {
        internal const bool DefaultFaultCheckingEnabled = true;
        internal const int DefaultFaultCheckJobFrequency = 1000;
        internal static readonly TimeSpan DefaultMissedJobPollPeriod = TimeSpan.FromMinutes(2);
        internal const int DefaultMaxPrintJobProcessingFailures = 5;
        internal const int DefaultMaxTemporaryFileCount = 10000;
        internal const int DefaultMinDiskSpaceLimit = 100;
        internal static readonly TimeSpan DefaultQueueMonitorPollPeriod = TimeSpan.FromMinutes(2);
        internal static readonly TimeSpan DefaultSpoolerMonitorPollPeriod = TimeSpan.FromMinutes(5);
        internal static int DefaultStalledJobCheckInterval = 3;
        /// <summary>
        /// The root key depends on the process bitness, so a 32-bit and a 64-bit build of this
        /// program read different root paths.
        /// </summary>
        static readonly string trackerRootKey = Is64Bit ? Registry.TrackerRootKeyW64 : Registry.TrackerRootKeyW32;
        static readonly string faultToleranceKey = trackerRootKey + @"\" + Registry.FaultToleranceSubKey;
        static readonly string profilerKey = trackerRootKey + @"\" + Registry.ProfilerSubKey;
        static readonly string profilerStalledJobPurgeStatesKey = profilerKey + @"\" + Registry.StalledJobPurgeStatesSubKey;

        /// <summary>
        /// Enumeration that mirrors the structure on our cache.  Used to set which fields need to be refreshed.
        /// </summary>
        [Flags]

        public enum SettingsFields
        {
            /// <summary>
            /// A set of bit flags; each setting owns one bit, and Refresh reloads only the settings
            /// whose bits are set.
            /// </summary>
            None = 0x00000000,
            /// <summary>
            /// All is only the sign bit and shares no bit with any named field, so a Refresh with
            /// All alone reads no setting and just clears the pending flags.
            /// </summary>
            All = unchecked((int)0x80000000),
            FaultCheckingEnabled = 0x00000001,
            FaultCheckJobFrequency = 0x00000002,
            JobTag = 0x00000004,
            MaxPrintJobProcessingFailures = 0x00000008,
            MaxTemporaryFileCount = 0x00000010,
            MinDiskSpaceLimit = 0x00000020,
            MissedJobPollPeriod = 0x00000040,
            ProfilerEnabled = 0x00000080,
            ProfilerFaulted = 0x00000100,
            QueueMonitorPollPeriod = 0x00000200,
            SpoolerMonitorPollPeriod = 0x00000400,
            StalledJobCheckInterval = 0x00000800,
            StalledJobPurgeStates = 0x00001000,
            TrackerSpoolDirectory = 0x00002000,
            QueryJobAttributes = 0x00004000,
            ZeroImpactMode = 0x00008000,
        }

        /// <summary>
        /// Starts as All, but because of that value the first read of each property is still done
        /// by that property's own flag in Refresh(fields).
        /// </summary>
        static SettingsFields fieldsRequiringRefresh = SettingsFields.All;
        static object refreshLock = new object();
        /// <summary>
        /// Refresh replaces this dictionary with a newly filled one, so a reference already
        /// returned to a caller does not change.
        /// </summary>
        static IDictionary<string, ElteLix.Library.PrintJobStatus> stalledJobPurgeStates = new Dictionary<string, ElteLix.Library.PrintJobStatus>();

        static bool faultCheckingEnabled;
        static int faultCheckJobFrequency;
        static string jobTag;
        static int maxPrintJobProcessingFailures;
        static int maxTemporaryFileCount;
        static int minDiskSpaceLimit;
        static TimeSpan missedJobPollPeriod = DefaultMissedJobPollPeriod;
        static bool profilerEnabled;
        static bool profilerFaulted;
        static bool queryJobAttributes;
        static TimeSpan queueMonitorPollPeriod = DefaultQueueMonitorPollPeriod;
        static TimeSpan spoolerMonitorPollPeriod = DefaultSpoolerMonitorPollPeriod;
        static int stalledJobCheckInterval;
        static string trackerSpoolDirectory;
        static bool zeroImpactMode;

        /// <summary>
        /// Any read error is logged and the default is returned, so a bad or unreadable key never
        /// stops the profiler.
        /// </summary>
        static object ReadFromRegistry(string keyName, string valueName, object defaultValue)
        {
            object result = defaultValue;

            try
            {
                result = ElteLix.Library.RegistryOperations.ReadRegistryValue(keyName, valueName, defaultValue);
            }
            catch (Exception e)
            {
                ElteLix.Library.Log.ReportError("[Settings.ReadFromRegistry] An error occurred while attempting to read the setting '{0}\\{1}' from the Registry.  Will use defaults.  Error: {2}", keyName, valueName, e.Message);
                ElteLix.Library.Log.ReportException(e);
            }

            return result;
        }

        /// <summary>
        /// Reads every setting whose bit is set, then clears all bits; this one lock serialises
        /// reads and writes so a field is never half-refreshed.
        /// </summary>
        static void Refresh()
        {
            lock (refreshLock)
            {
                if (fieldsRequiringRefresh != SettingsFields.None)
                {
                    // One failed conversion skips all later fields in this pass, and they keep
                    // their previous values, because the pending bits are cleared after the catch
                    // anyway.
                    try
                    {
                        if ((uint)SettingsFields.FaultCheckingEnabled == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.FaultCheckingEnabled))
                        {
                            // Booleans are stored as DWORDs; the default is turned into 1 or 0
                            // first so the same conversion handles both a stored number and the
                            // default.
                            faultCheckingEnabled = Convert.ToBoolean(ReadFromRegistry(faultToleranceKey, Registry.FaultCheckingEnabledValue, Convert.ToInt32(DefaultFaultCheckingEnabled, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.FaultCheckJobFrequency == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.FaultCheckJobFrequency))
                        {
                            faultCheckJobFrequency = Convert.ToInt32(ReadFromRegistry(faultToleranceKey, Registry.FaultCheckJobFrequencyValue, DefaultFaultCheckJobFrequency), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.MaxTemporaryFileCount == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.MaxTemporaryFileCount))
                        {
                            maxTemporaryFileCount = Convert.ToInt32(ReadFromRegistry(faultToleranceKey, Registry.MaxTemporaryFileCountValue, DefaultMaxTemporaryFileCount), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.MinDiskSpaceLimit == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.MinDiskSpaceLimit))
                        {
                            minDiskSpaceLimit = Convert.ToInt32(ReadFromRegistry(faultToleranceKey, Registry.MinDiskSpaceLimitValue, DefaultMinDiskSpaceLimit), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.MaxPrintJobProcessingFailures == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.MaxPrintJobProcessingFailures))
                        {
                            maxPrintJobProcessingFailures = Convert.ToInt32(ReadFromRegistry(profilerKey, Registry.MaxPrintJobProcessingFailuresValue, DefaultMaxPrintJobProcessingFailures), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.MissedJobPollPeriod == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.MissedJobPollPeriod))
                        {
                            // Periods are stored as TimeSpan strings, for example "00:02:00" for
                            // the two-minute default; a badly formed string throws here and the
                            // outer catch keeps the old value.
                            missedJobPollPeriod = TimeSpan.Parse(Convert.ToString(ReadFromRegistry(profilerKey, Registry.MissedJobPollPeriodValue, DefaultMissedJobPollPeriod.ToString()), CultureInfo.InvariantCulture));
                        }

                        if ((uint)SettingsFields.QueueMonitorPollPeriod == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.QueueMonitorPollPeriod))
                        {
                            queueMonitorPollPeriod = TimeSpan.Parse(Convert.ToString(ReadFromRegistry(profilerKey, Registry.QueueMonitorPollPeriodValue, DefaultQueueMonitorPollPeriod.ToString()), CultureInfo.InvariantCulture));
                        }

                        if ((uint)SettingsFields.SpoolerMonitorPollPeriod == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.SpoolerMonitorPollPeriod))
                        {
                            spoolerMonitorPollPeriod = TimeSpan.Parse(Convert.ToString(ReadFromRegistry(profilerKey, Registry.SpoolerMonitorPollPeriodValue, DefaultSpoolerMonitorPollPeriod.ToString()), CultureInfo.InvariantCulture));
                        }


                        if ((uint)SettingsFields.StalledJobCheckInterval == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.StalledJobCheckInterval))
                        {
                            stalledJobCheckInterval = Convert.ToInt32(ReadFromRegistry(profilerKey, Registry.StalledJobCheckIntervalValue, DefaultStalledJobCheckInterval), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.ProfilerEnabled == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.ProfilerEnabled))
                        {
                            profilerEnabled = Convert.ToBoolean(ReadFromRegistry(profilerKey, Registry.EnabledValue, Convert.ToInt32(false, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.ProfilerFaulted == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.ProfilerFaulted))
                        {
                            // A missing Faulted value reads as true, so the profiler counts as
                            // faulted until it is written back as false.
                            profilerFaulted = Convert.ToBoolean(ReadFromRegistry(profilerKey, Registry.FaultedValue, Convert.ToInt32(true, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.JobTag == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.JobTag))
                        {
                            jobTag = Convert.ToString(ReadFromRegistry(profilerKey, Registry.JobTagValue, String.Empty), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.StalledJobPurgeStates == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.StalledJobPurgeStates))
                        {
                            // Filled into a new dictionary, so if the key cannot be read it stays
                            // empty, or partly filled if a value fails to convert.
                            Dictionary<string, ElteLix.Library.PrintJobStatus> purgeStates = new Dictionary<string, ElteLix.Library.PrintJobStatus>();
                            try
                            {
                                foreach (string valueName in ElteLix.Library.RegistryOperations.ReadRegistryValueNames(profilerStalledJobPurgeStatesKey))
                                {
                                    // Each value name maps to a number that is cast to
                                    // PrintJobStatus without a range check.
                                    purgeStates[valueName] = (ElteLix.Library.PrintJobStatus)Convert.ToInt32(ElteLix.Library.RegistryOperations.ReadRegistryValue(profilerStalledJobPurgeStatesKey, valueName), CultureInfo.InvariantCulture);
                                }

                            }
                            catch (Exception e)
                            {
                                ElteLix.Library.Log.ReportError("[Settings.Refresh] An error occurred while attempting to read the stalled job purge states from the Registry.  Will use defaults.  Error: {0}", e.Message);
                                ElteLix.Library.Log.ReportException(e);
                            }
                            stalledJobPurgeStates = purgeStates;
                        }

                        if ((uint)SettingsFields.QueryJobAttributes == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.QueryJobAttributes))
                        {
                            queryJobAttributes = Convert.ToBoolean(ReadFromRegistry(profilerKey, Registry.QueryJobAttributesValue, Convert.ToInt32(true, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.TrackerSpoolDirectory == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.TrackerSpoolDirectory))
                        {
                            trackerSpoolDirectory = Convert.ToString(ReadFromRegistry(trackerRootKey, Registry.TrackerSpoolDirectoryValue, String.Empty), CultureInfo.InvariantCulture);
                        }

                        if ((uint)SettingsFields.ZeroImpactMode == ((uint)fieldsRequiringRefresh & (uint)SettingsFields.ZeroImpactMode))
                        {
                            zeroImpactMode = Convert.ToBoolean(ReadFromRegistry(trackerRootKey, Registry.ZeroImpactMode, Convert.ToInt32(false, CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception e)
                    {
                        ElteLix.Library.Log.ReportError("[Settings.Refresh] An error occurred while attempting to read the tracker settings from the Registry.  Will use defaults.  Error: {0}", e.Message);
                        ElteLix.Library.Log.ReportException(e);
                    }

                    // Reset even after a failure, so fields that failed are not retried until a
                    // property asks for them again.
                    fieldsRequiringRefresh = SettingsFields.None;
                }
            }
        }

        /// <summary>
        /// Each property getter comes here with its own flag, so every read goes back to the
        /// registry for that setting.
        /// </summary>
        static void Refresh(SettingsFields fieldsToRefresh)
        {
            lock (refreshLock)
            {
                // The lock is taken again inside Refresh; C# locks are re-entrant on the same
                // thread, so this does not deadlock.
                fieldsRequiringRefresh |= fieldsToRefresh;
                Refresh();
            }
        }

        /// <summary>
        /// Only Enabled and Faulted can be written back; any other flags passed in are ignored.
        /// </summary>
        static void Write(SettingsFields fields)
        {
            lock (refreshLock)
            {
                // Because All is the sign bit, the signed compare treats All as less than None and
                // skips the write.
                if (fields > SettingsFields.None)
                {
                    try
                    {
                        if ((uint)SettingsFields.ProfilerEnabled == ((uint)fields & (uint)SettingsFields.ProfilerEnabled))
                        {
                            // Booleans are written as DWORDs so Refresh reads them back with the
                            // same Convert.ToBoolean path.
                            WriteToRegistry(profilerKey, Registry.EnabledValue, profilerEnabled, Microsoft.Win32.RegistryValueKind.DWord);
                        }

                        if ((uint)SettingsFields.ProfilerFaulted == ((uint)fields & (uint)SettingsFields.ProfilerFaulted))
                        {
                            WriteToRegistry(profilerKey, Registry.FaultedValue, profilerFaulted, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                    }
                    catch (Exception e)
                    {
                        ElteLix.Library.Log.ReportError("[Settings.Write] An error occurred while attempting to write the tracker settings to the Registry.  Error: {0}", e.Message);
                        ElteLix.Library.Log.ReportException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Write errors are logged and not thrown, so a caller cannot tell whether the value was
        /// saved.
        /// </summary>
        static void WriteToRegistry(string keyName, string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind)
        {
            try
            {
                ElteLix.Library.RegistryOperations.WriteRegistryValue(keyName, valueName, value, valueKind);
            }
            catch (Exception e)
            {
                ElteLix.Library.Log.ReportError("[Settings.WriteToRegistry] An error occurred while attempting to write the setting '{0}\\{1} == {2}' from the Registry.  Will use defaults.  Error: {3}", keyName, valueName, (value == null) ? "(null)" : value.ToString(), e.Message);
                ElteLix.Library.Log.ReportException(e);
            }
        }

        /// <summary>
        /// Value that indicates whether "sanity checks" should be performed to determine whether the server is faulted
        /// and consequently unable to process job information.  This value is loaded from the system Registry.
        /// </summary>
        public static bool FaultCheckingEnabled
        {
            get
            {
                Refresh(SettingsFields.FaultCheckingEnabled);
                return faultCheckingEnabled;
            }
        }

        /// <summary>
        /// Value that indicates how often "sanity checks" should be performed, if those checks are enabled.
        /// This value is loaded from the system Registry, overriding the default value of the FaultCheckJobFrequency property.
        /// </summary>
        /// <remarks>
        /// This value is only used if the FaultCheckingEnabled property is set to <c>True</c>.
        /// </remarks>
        public static int FaultCheckJobFrequency
        {
            get
            {
                Refresh(SettingsFields.FaultCheckJobFrequency);
                return faultCheckJobFrequency;
            }
        }

        /// <summary>
        /// Pointer size tells the bitness of this process, not of the operating system.
        /// </summary>
        static bool Is64Bit
        {
            get
            {
                return (8 == IntPtr.Size);
            }
        }

        /// <summary>
        /// Returns the value of the profiler's job tag setting.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static string JobTag
        {
            get
            {
                Refresh(SettingsFields.JobTag);
                return jobTag;
            }
        }


        /// <summary>
        /// Value that indicates the maximum threshold of failures that the tracker can accumulate before it gives up on a print job.
        /// This value is loaded from the system Registry, overriding the default value of the MaxPrintJobProcessingFailures property.
        /// </summary>
        public static int MaxPrintJobProcessingFailures
        {
            get
            {
                Refresh(SettingsFields.MaxPrintJobProcessingFailures);
                return maxPrintJobProcessingFailures;
            }
        }

        /// <summary>
        /// Max number of temporary files in the file system before raising a FAULTED condition.
        /// This value is loaded from the system Registry, overriding the default value of the MaxTemporaryFileCount property.
        /// </summary>
        /// <remarks>
        /// This value is only used if the FaultCheckingEnabled property is set to <c>True</c>.
        /// </remarks>
        public static int MaxTemporaryFileCount
        {
            get
            {
                Refresh(SettingsFields.MaxTemporaryFileCount);
                return maxTemporaryFileCount;
            }
        }

        /// <summary>
        /// Minimum amount of disk space required to operate before raising a FAULTED condition.
        /// This value is loaded from the system Registry, overriding the default value of the MinDiskSpaceLimit property.
        /// </summary>
        /// <remarks>
        /// This value is only used if the FaultCheckingEnabled property is set to <c>True</c>.
        /// </remarks>
        public static int MinDiskSpaceLimit
        {
            get
            {
                Refresh(SettingsFields.MinDiskSpaceLimit);
                return minDiskSpaceLimit;
            }
        }

        /// <summary>
        /// Value that indicates how often we should poll for missed jobs.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static TimeSpan MissedJobPollPeriod
        {
            get
            {
                Refresh(SettingsFields.MissedJobPollPeriod);
                return missedJobPollPeriod;
            }
        }

        /// <summary>
        /// Value that indicates whether the ElteLix Server Profiler has been enabled.  If false, the profiler should not run.
        /// </summary>
        /// <remarks>
        /// Reading this value also loads it from the system Registry.
        /// </remarks>
        public static bool ProfilerEnabled
        {
            get
            {
                Refresh(SettingsFields.ProfilerEnabled);
                return profilerEnabled;
            }
        }

        /// <summary>
        /// Value that indicates whether the Evritro Profiler has encountered a fatal error and can no longer process job information.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static bool ProfilerFaulted
        {
            get
            {
                Refresh(SettingsFields.ProfilerFaulted);
                return profilerFaulted;
            }

            // Setting true is ignored while fault checking is disabled, but setting false is
            // always written, so a fault can be cleared at any time.
            set
            {
                if (false == value || FaultCheckingEnabled)
                {
                    ElteLix.Library.Log.ReportInfo("[Settings.ProfilerFaulted_set] Marking profiler as {0}.", value ? "Faulted" : "Non-faulted");

                    profilerFaulted = value;
                    // The value is written from the cached field, so the field has to be updated
                    // before this call.
                    Write(SettingsFields.ProfilerFaulted);
                }
            }
        }

        /// <summary>
        /// Returns the fully-qualified path to the Profiler's subkey in the server's Windows Registry.
        /// </summary>
        public static string ProfilerRegistryKey
        {
            get
            {
                return profilerKey;
            }
        }

        /// <summary>
        /// Value that indicates whether the profiler should query job attributes.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static bool QueryJobAttributes
        {
            get
            {
                Refresh(SettingsFields.QueryJobAttributes);
                return queryJobAttributes;
            }
        }

        /// <summary>
        /// Value that indicates how often we should poll the Print Queues.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static TimeSpan QueueMonitorPollPeriod
        {
            get
            {
                Refresh(SettingsFields.QueueMonitorPollPeriod);
                return queueMonitorPollPeriod;
            }
        }

        /// <summary>
        /// Value that indicates how often we should poll the print spooler.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static TimeSpan SpoolerMonitorPollPeriod
        {
            get
            {
                Refresh(SettingsFields.SpoolerMonitorPollPeriod);
                return spoolerMonitorPollPeriod;
            }
        }

        /// <summary>
        /// Value that determines the interval, in minutes, between stalled job clean-up operations.
        /// This value is loaded from the system Registry, overriding the default value of the StalledJobCheckInterval property.
        /// </summary>
        public static int StalledJobCheckInterval
        {
            get
            {
                Refresh(SettingsFields.StalledJobCheckInterval);
                return stalledJobCheckInterval;
            }
        }

        /// <summary>
        /// Value that contains key/value pairs with stalled job spool file names and their latest print job statuses.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static IDictionary<string, ElteLix.Library.PrintJobStatus> StalledJobPurgeStates
        {
            get
            {
                Refresh(SettingsFields.StalledJobPurgeStates);
                return stalledJobPurgeStates;
            }
        }

        /// <summary>
        /// Gets the absolute path of the folder used by the profiler to write print job batch files.
        /// This value is loaded from the tracker's registry key.
        /// </summary>
        public static string TrackerSpoolDirectory
        {
            get
            {
                Refresh(SettingsFields.TrackerSpoolDirectory);
                return trackerSpoolDirectory;
            }
        }

        /// <summary>
        /// Zero impact mode means there is no integration. The profiler will only track printers.
        /// This value is loaded from the system Registry.
        /// </summary>
        public static bool ZeroImpactMode
        {
            get
            {
                Refresh(SettingsFields.ZeroImpactMode);
                return zeroImpactMode;
            }
        }
    } // End of class Settings
} // End of namespace
