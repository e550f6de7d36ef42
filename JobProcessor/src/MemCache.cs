/*
 * An in-process key/value cache guarded by a lock on its dictionary, with one shared Default
 * instance and a few ready-made policies. Each entry holds a Policy with an absolute timeout
 * measured from creation and a sliding timeout measured from last access. Get checks expiry lazily
 * and removes a stale entry when it finds one. Add stores or replaces an entry and may queue a
 * background sweep, TrimmerThread, which removes every expired entry. All times come from
 * Environment.TickCount in milliseconds and are compared in whole seconds.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public sealed class MemCache
    {
        /// <summary>
        /// A background sweep is queued only when the cache holds more than this many entries.
        /// </summary>
        public const int TrimThreshold = 1024;
        /// <summary>
        /// This is the minimum gap between sweep checks. Because of integer division, at least 31
        /// seconds must actually pass.
        /// </summary>
        public const int TrimMinimalInterval = 30; // seconds

        private int trimmingInProgress = 0;
        private int lastCheck = Environment.TickCount;
        /// <summary>
        /// Every read and write of this dictionary, including Count, locks on the dictionary object
        /// itself.
        /// </summary>
        Dictionary<string, CacheEntry> dictionary = new Dictionary<string, CacheEntry>();

        public static MemCache Default { get; private set; }
        public static Policy PolicyDefault { get; set; }
        public static Policy PolicyOneHour { get; private set; }
        public static Policy PolicyOneDay { get; private set; }

        static MemCache()
        {
            Default = new MemCache();
            PolicyDefault = new Policy(86400);
            PolicyOneHour = new Policy(3600);
            // Both of these policies use only an absolute timeout of one day. Their sliding
            // timeout of -1 turns sliding expiry off.
            PolicyOneDay = new Policy(86400);
        }

        /// <summary>
        /// Setting through the indexer stores the entry with a null policy, so PolicyDefault
        /// decides its expiry.
        /// </summary>
        public object this[string key]
        {
            get
            {
                return Get(key);
            }
            set
            {
                Add(key, value);
            }
        }

        public int Count
        {
            get
            {
                lock (dictionary)
                {
                    return dictionary.Count;
                }
            }
        }

        /// <summary>
        /// An existing key is overwritten with a new entry, and its creation time restarts. A null
        /// policy is not resolved here; IsExpired resolves it on each check.
        /// </summary>
        public void Add(string key, object value, Policy policy = null)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            lock (dictionary)
            {
                dictionary[key] = new CacheEntry(key, value, policy);
            }
            // TrimIfNeeded runs outside the lock. Count takes the lock again on its own.
            TrimIfNeeded();
        }

        public object Get(string key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            lock (dictionary)
            {
                CacheEntry entry;
                // A null value that was stored and a missing key both give null here.
                if (dictionary.TryGetValue(key, out entry))
                {
                    // An expired entry is removed on the spot and the method returns null.
                    if (entry.IsExpired())
                        dictionary.Remove(entry.Key);
                    else
                    {
                        // Only successful reads refresh the sliding timeout.
                        entry.LastAccessTime = Environment.TickCount;
                        return entry.Value;
                    }
                }
            }
            return null;
        }

        public void Remove(string key)
        {
            lock (dictionary)
            {
                dictionary.Remove(key);
            }
        }

        public void Clear()
        {
            lock (dictionary)
            {
                dictionary.Clear();
            }
        }

        public T Get<T>(string key)
        {
            // The result is default(T) when the key is missing, expired, holds null or holds a
            // value of another type.
            return this.Get(key) is T value ? value : default(T);
        }

        private void TrimIfNeeded()
        {
            var ticks = Environment.TickCount;
            // Both conditions must hold. For example, 31000 ms after the last check gives 31 > 30,
            // but 30999 ms gives 30, so no sweep is queued. lastCheck moves forward only when a
            // sweep is queued.
            if ((ticks - lastCheck)/1000 > TrimMinimalInterval && Count > TrimThreshold)
            {
                lastCheck = ticks;
                ThreadPool.QueueUserWorkItem(TrimmerThread);
            }
        }

        private void TrimmerThread(object state)
        {
            // Only one sweep runs at a time. A second queued item that finds the flag already set
            // returns without doing anything.
            if (Interlocked.CompareExchange(ref trimmingInProgress, 1, 0) == 0)
            {
                try
                {
                    lock (dictionary)
                    {
                        Logger.LogVerbose("[MemCache.TrimmerThread] Purging MemCache (total:{0}) for exipred entries...", dictionary.Count);
                        // ToList takes a snapshot so that removing entries during the loop does
                        // not invalidate the enumerator.
                        foreach (var entry in dictionary.Values.ToList())
                        {
                            if (entry.IsExpired())
                                dictionary.Remove(entry.Key);
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref trimmingInProgress, 0);
                }
            }
        }

        public sealed class Policy
        {
            public Policy(int absoluteTimeoutSeconds = 86400, int slidingTimeoutSeconds = -1)
            {
                // The upper bound, 2147483 seconds, is about the largest whole number of seconds
                // whose milliseconds still fit in an int. Values of 0 and -1 both turn that
                // timeout off, because IsExpired only checks positive values.
                if (absoluteTimeoutSeconds < -1 || absoluteTimeoutSeconds > 2147483)
                    throw new ArgumentOutOfRangeException("absoluteTimeoutSeconds");
                if (slidingTimeoutSeconds < -1 || slidingTimeoutSeconds > 2147483)
                    throw new ArgumentOutOfRangeException("slidingTimeoutSeconds");
                this.AbsoluteTimeoutSeconds = absoluteTimeoutSeconds;
                this.SlidingTimeoutSeconds = slidingTimeoutSeconds;
            }

            public int AbsoluteTimeoutSeconds { get; private set; }
            public int SlidingTimeoutSeconds { get; private set; }
        }

        private sealed class CacheEntry
        {
            public Policy Policy;
            public int CreationTime, LastAccessTime;

            public string Key;
            public object Value;

            public CacheEntry(string key, object value, Policy policy)
            {
                this.Key = key;
                this.Value = value;
                this.Policy = policy;
                this.CreationTime = this.LastAccessTime = Environment.TickCount;
            }

            public bool IsExpired()
            {
                // PolicyDefault is read on every check. Changing it therefore changes expiry for
                // entries that were already stored without a policy. If it is null, a new Policy
                // with a one-day absolute timeout is used.
                var policy = this.Policy ?? MemCache.PolicyDefault ?? new Policy();
                var ticks = Environment.TickCount;
                // For example, with an absolute timeout of 3600 an entry expires once 3601000 ms
                // have passed since it was created. After 3600999 ms the integer division still
                // gives 3600, so it is not yet expired.
                if (policy.AbsoluteTimeoutSeconds > 0 && (ticks - this.CreationTime)/1000 > policy.AbsoluteTimeoutSeconds)
                    return true;
                if (policy.SlidingTimeoutSeconds > 0 && (ticks - this.LastAccessTime)/1000 > policy.SlidingTimeoutSeconds)
                    return true;
                return false;
            }
        }
    }
}
