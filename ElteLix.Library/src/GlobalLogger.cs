/*
 * Tracks per-function call counts, total duration and most recent duration in Windows performance
 * counters. InstallCounters creates a multi-instance category holding the three counters,
 * CreateCountersForFunction opens writable instances of them named after a function, and
 * UpdateStats writes one measurement to whichever of those instances were opened. The required
 * order is install the category, create counters for the function, then update.
 * PerformanceStatsFunctionLogger measures the time from its construction to Dispose and passes it
 * to UpdateStats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Monitors application performance.
    /// </summary>
    public class PerformanceStats
    {
        /// <summary>
        /// Holds opened counter instances, keyed by counter name, a dot, then function name.
        /// </summary>
        private Dictionary<string, PerformanceCounter> perfCounters = new Dictionary<string, PerformanceCounter>();

        public PerformanceStats()
        {
        }

        public void CreateCountersForFunction(string categoryName, string functionName)
        {
            this.CreateNewPerfCounter(categoryName, SR.CallsCounter, functionName);
            this.CreateNewPerfCounter(categoryName, SR.TotalDurationsCounter, functionName);
            this.CreateNewPerfCounter(categoryName, SR.MostRecentCallDurationCounter, functionName);
        }

        private void CreateNewPerfCounter(string categoryName, string counterName, string instanceName)
        {
            // With counter name C and function name F the key is "C.F", so the three counters of
            // one function get distinct keys.
            var key = counterName + "." + instanceName;
            // A repeated call for the same pair keeps the existing counter and its current value.
            if (!this.perfCounters.ContainsKey(key))
            {
                try
                {
                    // The final false opens the counter writable; RawValue is then reset to zero.
                    var perfCounter = new PerformanceCounter(categoryName, counterName, instanceName, false);
                    perfCounter.RawValue = 0;
                    this.perfCounters.Add(key, perfCounter);
                }
                catch { }
            }
        }

        private PerformanceCounter GetPerfCounter(string counterName, string instanceName)
        {
            PerformanceCounter result = null;
            // A missing key leaves result null, which UpdateStats checks for.
            perfCounters.TryGetValue(counterName + "." + instanceName, out result);
            return result;
        }

        public static void InstallCounters(string categoryName, string categoryHelp)
        {
            // An existing category is left untouched even if its counters differ;
            // UninstallCounters must run first to change them.
            if (!PerformanceCounterCategory.Exists(categoryName))
            {
                var counterDatas = new CounterCreationDataCollection();

                var counterCalls = new CounterCreationData(
                    SR.CallsCounter,
                    SR.CallsCounterHelp,
                    PerformanceCounterType.NumberOfItems64
                    );
                counterDatas.Add(counterCalls);

                var counterDuration = new CounterCreationData(
                    SR.TotalDurationsCounter,
                    SR.TotalDurationsCounterHelp,
                    PerformanceCounterType.NumberOfItems64
                    );
                counterDatas.Add(counterDuration);

                var counterRecentCall = new CounterCreationData(
                    SR.MostRecentCallDurationCounter,
                    SR.MostRecentCallDurationCounterHelp,
                    PerformanceCounterType.NumberOfItems32
                    );
                counterDatas.Add(counterRecentCall);


                // MultiInstance lets each function name appear as its own instance of the same
                // three counters.
                PerformanceCounterCategory.Create(
                    categoryName,
                    categoryHelp,
                    PerformanceCounterCategoryType.MultiInstance,
                    counterDatas
                    );
            }
        }

        public static void UninstallCounters(string categoryName)
        {
            if (PerformanceCounterCategory.Exists(categoryName))
            {
                PerformanceCounterCategory.Delete(categoryName);
            }
        }

        public void UpdateStats(string functionName, long elapsedMilliseconds)
        {
            PerformanceCounter perfCallsCounter = GetPerfCounter(SR.CallsCounter, functionName);
            PerformanceCounter perfRecentCallDurationCounter = GetPerfCounter(SR.MostRecentCallDurationCounter, functionName);
            PerformanceCounter perfTotalDurationCounter = GetPerfCounter(SR.TotalDurationsCounter, functionName);

            // A 120 ms call adds 1 to calls, sets the most recent duration to 120 and adds 120 to
            // the total.
            if (perfCallsCounter != null)
                perfCallsCounter.Increment();
            if (perfRecentCallDurationCounter != null)
                perfRecentCallDurationCounter.RawValue = elapsedMilliseconds;
            if (perfTotalDurationCounter != null)
                perfTotalDurationCounter.IncrementBy(elapsedMilliseconds);
        }
    }

    public class PerformanceStatsFunctionLogger : IDisposable
    {
        private PerformanceStats stats;
        private string functionName;
        private Stopwatch stopwatch;

        public PerformanceStatsFunctionLogger(PerformanceStats stats, string functionName)
        {
            this.stats = stats;
            this.functionName = functionName;

            this.stopwatch = new Stopwatch();
            this.stopwatch.Start();
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Elapsed time runs from construction to this call, so wrapping a function body in a
            // using block times that body.
            stats.UpdateStats(this.functionName, this.stopwatch.ElapsedMilliseconds);
        }

        #endregion
    }
}
