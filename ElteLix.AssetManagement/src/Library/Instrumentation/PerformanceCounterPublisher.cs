/*
 * Manages one Windows performance counter category on behalf of a subclass. Publish asks the
 * subclass for counter definitions through CreateCounters and registers the category. After that,
 * the indexer opens writable PerformanceCounter objects and caches them, keyed by counter and
 * instance name. Subclasses turn events into counter updates in Report, using IncrementCounterBy
 * and SetCounterValue, and may override GetPerformanceSummary to feed GetSummary. CounterCache
 * also serves as the published flag: while it is null the indexer returns null and every update is
 * skipped silently, so Publish must run before reports take effect.
 */
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security;

namespace ElteLix.AssetManagement.Library.Instrumentation
{
    public abstract class PerformanceCounterPublisher : IPerformanceCounterPublisher, IDisposable
    {
        /// <summary>
        /// Instance name for the aggregate row of a multi-instance category; IncrementCounterBy
        /// adds to it when alsoIncrementTotal is set.
        /// </summary>
        public const string Total = "_Total";

        /// <summary>
        /// Constructor.
        /// </summary>
        protected PerformanceCounterPublisher(string categoryName, string categoryHelp, bool muliInstance)
        {
            this.CategoryName = categoryName;
            this.CategoryHelp = categoryHelp;
            this.MultiInstance = muliInstance;
        }

        /// <summary>
        /// Gets or sets the cache for PerformanceCounters.
        /// </summary>
        protected ConcurrentDictionary<string, PerformanceCounter> CounterCache { get; private set; }

        /// <summary>
        /// Gets or sets the category name of the counter.
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// Gets or sets the help string of the counter.
        /// </summary>
        public string CategoryHelp { get; private set; }

        /// <summary>
        /// Gets or sets whether the counter is multi-instance.
        /// </summary>
        public bool MultiInstance { get; private set; }

        /// <summary>
        /// Returns a writable counter for the pair, creating it once and reusing it afterwards. The
        /// key joins both names with a backslash, so a single-instance lookup of "Packets sent"
        /// with a null instance uses the key "Packets sent\" and a "_Total" lookup uses "Packets
        /// sent\_Total".
        /// </summary>
        public PerformanceCounter this[string counterName, string instanceName]
        {
            get
            {
                // The instance name must match the category kind: a multi-instance category needs
                // a non-empty name, and a single-instance one accepts only null or empty.
                if (MultiInstance && string.IsNullOrEmpty(instanceName))
                {
                    throw new InvalidOperationException("instanceName must not be empty for Multi-instance category");
                }
                else if (!MultiInstance && !string.IsNullOrEmpty(instanceName))
                {
                    throw new InvalidOperationException("instanceName must be empty for Single-instance category");
                }

                // Copied to a local so the null check and GetOrAdd use the same dictionary
                // reference.
                var cache = CounterCache;
                if (cache != null)
                {
                    var key = counterName + "\\" + instanceName;
                    // If construction fails, the factory returns null and GetOrAdd stores that
                    // null, so later lookups for the same key return null without retrying;
                    // callers must check for null.
                    return cache.GetOrAdd(key, delegate (string _)
                    {
                        try
                        {
                            // The last argument opens the counter for writing; a null instance
                            // name becomes empty.
                            return new PerformanceCounter(CategoryName, counterName, instanceName ?? string.Empty, false);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "[PerformanceCounter] Failed to create the performance counter '\\{0}({1})\\{2}'.", CategoryName, instanceName, counterName);
                        }

                        return null;
                    });
                }

                // Before a successful Publish there is no cache, so no counter is returned.
                return null;
            }
        }

        /// <summary>
        /// Entry point for events; each subclass decides which counters an event source touches.
        /// </summary>
        public abstract void Report(string eventSource, long value, string instanceName, object extraTag = null);

        /// <summary>
        /// Supplies the counter definitions that Publish uses when it registers the category.
        /// </summary>
        protected abstract CounterCreationData[] CreateCounters();

        /// <summary>
        /// Registers the category at most once per object; a second call only logs and returns.
        /// </summary>
        public void Publish()
        {
            if (null != CounterCache)
            {
                Logger.LogVerbose("[PerformanceCounterPublisher] (Publish) The performance counter category '{0}' is already published.", CategoryName);

                return;
            }

            PerformanceCounterCategoryType categoryType = MultiInstance ? PerformanceCounterCategoryType.MultiInstance : PerformanceCounterCategoryType.SingleInstance;

            try
            {
                // initialize cache before creating counterss or else we could get a kernel thunk call
                // when creating counters
                CounterCreationData[] creationData = CreateCounters();
                // The cache is assigned before the category is created. If Create then throws
                // anything other than a SecurityException, the cache stays in place and counters
                // are opened against whatever category already exists under that name.
                CounterCache = new ConcurrentDictionary<string, PerformanceCounter>();

                PerformanceCounterCategory.Create(CategoryName, CategoryHelp, categoryType, new CounterCreationDataCollection(creationData));

                Logger.Log("[PerformanceCounterPublisher] (Publish) Successfully created the performance counter category '{0}'.", CategoryName, creationData.Length);
            }
            catch (SecurityException e)
            {
                // have been known to getSecurity exception not in role Admin.
                Logger.LogVerbose("[PerformanceCounterPublisher] (Publish) Failed to create performance counter category '{0}' due to lack of permissions. {1}", CategoryName, e.Message);
                // Without permission the cache is cleared again, leaving the publisher unpublished
                // so all later updates are no-ops.
                CounterCache = null;
            }
            catch (Exception e)
            {
                Logger.LogVerbose("[PerformanceCounterPublisher] (Publish) Using the existing performance counter category '{0}'. {1}", CategoryName, e.Message);
            }
        }

        /// <summary>
        /// Releases the counters first and then deletes the category. Dispose leaves CounterCache
        /// set, so a later Publish on the same object logs that the category is already published
        /// instead of recreating it.
        /// </summary>
        public void UnPublish()
        {
            Dispose();
            RemoveCategoryNoThrow(CategoryName);
        }

        /// <summary>
        /// Never throws: both an unpublished publisher and any exception from the subclass summary
        /// become a descriptive string.
        /// </summary>
        public virtual string GetSummary(string instanceName)
        {
            if (CounterCache == null)
            {
                return String.Format("'{0}\\{1}' performance counters summary: counters not enabled.", CategoryName, instanceName);
            }

            try
            {
                return GetPerformanceSummary(instanceName);
            }
            catch (Exception e)
            {
                return String.Format("Failed to get summary from '{0}' performance counters: {1}", CategoryName, e.Message);
            }
        }

        /// <summary>
        /// The default has no summary and returns null, which GetSummary passes through unchanged.
        /// </summary>
        protected virtual string GetPerformanceSummary(string instanceName)
        {
            return null;
        }

        /// <summary>
        /// Deletes a category by name and reports success as a boolean, logging instead of
        /// throwing; it works without a published instance.
        /// </summary>
        public static bool RemoveCategoryNoThrow(string categoryName)
        {
            try
            {
                PerformanceCounterCategory.Delete(categoryName);

                Logger.Log("[PerformanceCounterPublisher] (RemoveCategoryNoThrow) Successfully delete performance counter category '{0}'", categoryName);

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[PerformanceCounterPublisher] (RemoveCategoryNoThrow) Failed deleting performance counter category '{0}': {1}", categoryName, e.Message);

                return false;
            }
        }

        /// <summary>
        /// Adds value to a counter and, when alsoIncrementTotal is set on a multi-instance
        /// category, also to the _Total instance. Does nothing when the counter is unavailable, and
        /// logs errors raised during the update instead of throwing them.
        /// </summary>
        protected void IncrementCounterBy(string counterName, long value, string instanceName = null, bool alsoIncrementTotal = false)
        {
            var counter = this[counterName, instanceName];
            if (counter != null)
            {
                try
                {
                    counter.IncrementBy(value);
                    if (alsoIncrementTotal && MultiInstance)
                    {
                        this[counterName, Total].IncrementBy(value);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "[PerformanceCounterPublisher] (IncrementCounterBy)");
                }
            }
        }

        /// <summary>
        /// Overwrites the counter's raw value, for example to reset a count to zero, with the same
        /// null and error handling as IncrementCounterBy.
        /// </summary>
        protected void SetCounterValue(string counterName, long value, string instanceName = null)
        {
            var counter = this[counterName, instanceName];
            if (counter != null)
            {
                try
                {
                    counter.RawValue = value;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "[PerformanceCounterPublisher] (SetCounterValue)");
                }
            }
        }

        /// <summary>
        /// Implements IDisposable to let the publisher decide how to dispose its PerformanceCounters.
        /// 
        /// This sample implementation fully disposes the publisher, in which case the PerformanceCounters
        /// and all its instances will no longer updated in the respective PerformanceCounterCategory. 
        /// If the spcific implementation of the publisher class wants to keep the instances after process
        /// ends, it can simply implement an empty dispose function.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted, so the finalizer path runs the same cleanup. The
        /// counters are disposed, but the dictionary keeps its entries.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Dispose of PerformanceCounter instances but keep the cache
            try
            {
                var cache = CounterCache;
                if (cache != null)
                {
                    foreach (var counter in cache.Values)
                    {
                        if (counter != null)
                        {
                            // PerformanceCounter.RemoveInstance is only supported with custom multi-instance counters.
                            try
                            {
                                // The two exception types RemoveInstance can raise here are
                                // ignored, so Dispose still runs for each counter.
                                counter.RemoveInstance();
                            }
                            catch (NotImplementedException)
                            {
                            }
                            catch (InvalidOperationException)
                            {
                            }

                            counter.Dispose();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "[PerformanceCounterPublisher](Dispose) Error in disposing PerformanceCounterPublisher: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs the cleanup only when Dispose was never called, because Dispose suppresses
        /// finalization.
        /// </summary>
        ~PerformanceCounterPublisher()
        {
            Dispose(false);
        }
    }
}
