using System;
using System.Collections.Generic;
using System.Threading;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// A simple in-memory cache implementation.
    /// </summary>
    public sealed class MemCache
    {
        public static MemCache Default
        {
            get;
            private set;
        }

        #region static property

        public const int TrimThreshold = 1024;
        public const int TrimMinimalInterval = 30; 

        public static MemCache.Policy PolicyDefault
        {
            get;
            set;
        }

        public static Policy PolicyOneHour
        {
            get;
            private set;
        }

        public static Policy PolicyOneDay
        {
            get;
            private set;
        }

        static MemCache()
        {
            MemCache.Default = new MemCache();

            // The default policy is made by the first Add, from the configured cache timeout.
            MemCache.PolicyOneHour = new Policy(3600);
            MemCache.PolicyOneDay = new Policy(86400);
        }

        #endregion

        #region private fields
        /// <summary>
        /// Tick count of the last trimming pass, used to limit how often the cache is trimmed.
        /// </summary>
        private int lastCheck = Environment.TickCount;

        private Dictionary<string, CacheEntry> dictionary = new Dictionary<string, CacheEntry>();

        private int trimmingInProgress;
        #endregion

        /// <summary>
        /// A policy which determines the caching timeout strategies.
        /// </summary>
        public sealed class Policy
        {
            public Policy(int absoluteTimeoutSeconds = /*1 day*/ 86400, int slidingTimeoutSeconds = -1)
            {
                if (absoluteTimeoutSeconds < -1 || absoluteTimeoutSeconds > int.MaxValue / 1000)
                    throw new ArgumentOutOfRangeException("absoluteTimeoutSeconds");
                if (slidingTimeoutSeconds < -1 || slidingTimeoutSeconds > int.MaxValue / 1000)
                    throw new ArgumentOutOfRangeException("slidingTimeoutSeconds");

                this.AbsoluteTimeoutSeconds = absoluteTimeoutSeconds;
                this.SlidingTimeoutSeconds = slidingTimeoutSeconds;
            }

            /// <summary>
            /// Gets the number of seconds to elapse before the item will be automatically removed from the cache.
            /// <para>The default is 1 day.</para>
            /// </summary>
            public int AbsoluteTimeoutSeconds { get; private set; }

            /// <summary>
            /// Gets the number of seconds in the sliding interval within which the item must be requested
            /// in the cache following the last access time of the item.
            /// <para>Set this value to -1 if you do not want to use sliding timeout.</para>
            /// <para>The default is -1.</para>
            /// </summary>
            public int SlidingTimeoutSeconds { get; private set; }
        }

        private sealed class CacheEntry
        {
            public Policy Policy;
            public int CreationTime;
            public int LastAccessTime;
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
                /* The absoluteTimeoutSeconds can only be -1 or
                 * a positive value between 0 ~ int.MaxValue/1000. */

                if (this.Policy.AbsoluteTimeoutSeconds == 0)
                    return true;

                /* The TickCount wrapping around every 49.7 days,
                 * It'll not get a large Span value until 49.7 days! */
                var Span = Environment.TickCount - this.CreationTime;

                // If the AbsoluteTimeoutSeconds is not -1 and expired then it returns true.
                if (this.Policy.AbsoluteTimeoutSeconds != -1 && Span >=
                                                             this.Policy.AbsoluteTimeoutSeconds * 1000)
                    return true;

                if (this.Policy.SlidingTimeoutSeconds > -1)
                {
                    /* The SlidingTimeoutSeconds can only be -1 or
                     * a positive value between 0 ~ int.MaxValue/1000. */
                    if (this.Policy.SlidingTimeoutSeconds == 0)
                        return true;

                    // When SlidingTimeoutSeconds > 0
                    Span = Environment.TickCount - this.LastAccessTime;
                    if (Span >= this.Policy.SlidingTimeoutSeconds * 1000)
                        return true;
                }

                return false;
            }
        }

        #region Public Methods

        /// <summary>
        /// Adds an item to the cache with the given expiration policy.
        /// </summary>
        /// <param name="key">The cache key used to reference the item.</param> 
        /// <param name="value">The item to be added to the cache.</param> 
        /// <param name="policy">The expiration policy for the item.</param>
        public void Add(string key, object value, Policy policy = null)
        {
            if (MemCache.PolicyDefault == null)
            {
                MemCache.PolicyDefault = new Policy(PrintAgentSettings.GetCACHE_TIMEOUT_SECONDS());
            }            

            lock (this.dictionary)
            {
                if (policy == null)
                {
                    policy = MemCache.PolicyDefault;
                }         

                this.dictionary[key] = new CacheEntry(key, value, policy);
            }

            this.TrimIfNeeded();
        }

        /// <summary>
        /// Gets or sets the cache item at the specified key.
        /// </summary>
        /// <param name="key">The key of the cache item.</param>
        /// <returns>The cached object or null if the key is not found.</returns>
        public object this[string key]
        {
            get { return this.Get(key); }
            set { this.Add(key, value); }
        }

        /// <summary>
        /// Gets the number of items cached.
        /// </summary>
        public int Count
        {
            get { return this.dictionary.Count; }
        }
        #endregion

        /// <summary>
        /// Gets the cache item for the specified key.
        /// </summary>
        /// <param name="key">The key of the cache item.</param>
        /// <returns>The cached object or null if the key is not found.</returns>
        public object Get(string key)
        {
            lock (this.dictionary)
            {
                CacheEntry entry;
                if (this.dictionary.TryGetValue(key, out entry))
                {
                    if (entry.IsExpired())
                        this.dictionary.Remove(key);
                    else
                    {
                        entry.LastAccessTime = Environment.TickCount;
                        return entry.Value;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Removes the cached item associated with the specified key.
        /// </summary>
        /// <param name="key">The key of the cache item.</param>
        public void Remove(string key)
        {
            lock (this.dictionary)
            {
                this.dictionary.Remove(key);
            }
        }

        /// <summary>
        /// Remove all items from the cache.
        /// </summary>
        public void Clear()
        {
            lock (this.dictionary)
            {
                this.dictionary.Clear();
            }
        }

        /// <summary>
        /// Gets the cache item for the specified key.
        /// </summary>
        /// <typeparam name="T">The type of the cached object.</typeparam>
        /// <param name="key">The key of the cache item.</param>
        /// <returns>The cached object.Or default(T) used if the key is not found or the type doesn't match.</returns>
        public T Get<T>(string key)
        {
            var obj = this.Get(key);

            if (!(obj is T))
                return default(T);

            return (T)obj;
        }

        private void TrimIfNeeded()
        {
            // Avoid having more than 1 trimming thread.
            if (this.dictionary.Count <= MemCache.TrimThreshold ||
                System.Environment.TickCount - this.lastCheck < MemCache.TrimMinimalInterval ||
                0 != Interlocked.Exchange(ref this.trimmingInProgress, 1))
                return;
            ThreadPool.QueueUserWorkItem(this.TrimmerThread);
        }

        private void TrimmerThread(object state)
        {
            lock (this.dictionary)
            {
                var expireKeys = new List<string>();
                foreach (var cache in this.dictionary)
                {
                    if (cache.Value.IsExpired())
                        expireKeys.Add(cache.Key);
                }

                for (var i = 0; i < expireKeys.Count; i++)
                    this.dictionary.Remove(expireKeys[i]);
            }

            this.lastCheck = Environment.TickCount;
            this.trimmingInProgress = 0;
        }
    }
}
