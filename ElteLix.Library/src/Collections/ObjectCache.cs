using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ElteLix.Library.Collections
{
    /// <summary>
    /// Provides a simple object cache that stores an object in a queue for a specified amount of time.
    /// </summary>
    /// <remarks>Any time an object is added 
    /// (using the <see cref="Add(TObject)"/> method, a work item is queued and the list is reviewed looking for expired 
    /// objects which will then be removed from the list.
    /// Expiration of an object is controlled through the <see cref="Add(TObject, TimeSpan)"/> method which builds 
    /// a <see cref="CacheObject&lt;TObject&gt;"/> object that has an expiration time.
    /// 
    /// This collection implements the <see cref="System.Collections.Generic.IList&lt;TObject&gt;"/> interface so it
    /// can be accessed as either a queue or an array.
    /// The common array methods for access are supported, and the  <see cref="Enqueue(TObject)"/> and
    /// <see cref="Dequeue()"/> methods provide a Queue like usage as well. 
    /// <see cref="Enqueue(TObject)"/> calls <see cref="Add(TObject)"/> so it performs the needed Add functionality.
    /// </remarks>
    /// <typeparam name="TObject"></typeparam>
    [Obsolete("This has been deprecated, Use an ObjectCacheCollection from the ObjectCacheManager instead.",true)]
    public class ObjectCache<TObject> : IList<TObject>, System.Collections.Specialized.INotifyCollectionChanged, IDisposable
    {
        /// <summary>
        /// Internal class that actually stores the object being cached and the time it expires
        /// </summary>
        /// <typeparam name="TCacheObject"></typeparam>
        private class CacheObject<TCacheObject> : System.ICloneable
        {
            /// <summary>
            /// The time the <typeparamref name="TCacheObject"/> expires (UTC)
            /// </summary>
            private DateTimeOffset expiryTime;
            /// <summary>
            /// Create an instance of the CacheObject
            /// </summary>
            /// <param name="value">Object Being Cached</param>
            /// <param name="lifeTime">Amount of time the object should be cached</param>
            public CacheObject(TCacheObject value, TimeSpan lifeTime)
            {
                // The expiry time is now plus lifeTime.
                this.expiryTime = new DateTimeOffset(System.DateTime.UtcNow).Add(lifeTime);
                this.Value = value;
            }

            /// <summary>
            /// Copy constructor keeps the original expiry, so the indexer setter replaces a value
            /// without extending its life.
            /// </summary>
            internal CacheObject(CacheObject<TCacheObject> item)
            {
                this.expiryTime = item.expiryTime;
                this.Value = item.Value;
            }

            /// <summary>
            /// Get or Set the Object being Cached.
            /// </summary>
            public TCacheObject Value { get; set; }
            /// <summary>
            /// returns if this complex type is currently valid or if it has expired.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    // An entry stops being valid as soon as its expiry time is reached.
                    return this.expiryTime > System.DateTime.UtcNow;
                }
            }

            public object Clone()
            {
                return new CacheObject<TCacheObject>(this);
            }
        }

        /// <summary>
        /// Locker object for thread safety
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Create an instance of the ObjectCache.
        /// </summary>
        /// <param name="evictionTime">the amount of time between checks to the cache for expired items.</param>
        public ObjectCache(TimeSpan evictionTime)
        {
            this.cache = new List<CacheObject<TObject>>();
            this.evictionInProgressCount = 0;

            // The default lifetime is 24 hours; change DefaultObjectLifeTime before adding items
            // for it to apply to them.
            DefaultObjectLifeTime = new TimeSpan(24, 0, 0);
            // start a timer to check for any expired objects periodically (rather than wait until an object is added to the cache).
            this.evictionTimer = new System.Threading.Timer(new TimerCallback(EvictExpiredObjects), null, evictionTime, evictionTime);
        }

        /// <summary>
        /// Create an instance of the ObjectCache.
        /// </summary>
        public ObjectCache() : this(new TimeSpan(1, 0, 0)) { }
        /// <summary>
        /// Destructor for the ObjectCache.
        /// </summary>
        ~ObjectCache()
        {
            Dispose(false);
        }

        /// <summary>
        /// Implementation of IDisposable.Dispose.  Disposes of the object.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Locks _locker, so this excludes other members
                    // that lock _locker.
                    lock (ObjectCache<TObject>._locker)
                    {
                        cache.Clear();
                    }
                    // Finalizer-only disposal (disposing false) leaves the timer alone and only
                    // sets the flag.
                    this.evictionTimer.Dispose();

                    // forget about the timer.
                    this.evictionTimer = null;
                }
                // rest has been disposed
                this.disposed = true;
            }
        }

        /// <summary>
        /// Add a new item to the cache
        /// </summary>
        /// <param name="item"><typeparamref name="TObject"/> Item to add to the list.</param>
        /// <param name="lifeTime">How long the item should be cached.</param>
        public void Add(TObject item, TimeSpan lifeTime)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            lock (ObjectCache<TObject>._locker)
            {
                cache.Add(new CacheObject<TObject>(item, lifeTime));
            }

            if (CollectionChanged != null)
            {
                CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item));
            }

            // when an item is added to the cache verify if any items are expired and need to be removed from the collection.
            System.Threading.ThreadPool.QueueUserWorkItem(this.EvictExpiredObjects);
        }

        public void Insert(int index, TObject item, TimeSpan lifeTime)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            lock (ObjectCache<TObject>._locker)
            {
                var validEntries = cache.Where(co => co.IsValid).ToList();
                cache.Insert(index == validEntries.Count ? cache.Count : cache.IndexOf(validEntries[index]), new CacheObject<TObject>(item, lifeTime));
            }

            if (CollectionChanged != null)
            {
                CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item));
            }

            // when an item is added to the cache verify if any items are expired and need to be removed from the collection.
            System.Threading.ThreadPool.QueueUserWorkItem(this.EvictExpiredObjects);
        }

        /// <summary>
        /// Called when the cache eviction timer fires. This loops through the cache of 
        /// object items and if any have expired the object will be removed and marked for 
        /// garbage collection.
        /// </summary>
        /// <param name="stateObject"></param>
        protected void EvictExpiredObjects(object stateObject)
        {
            if (this.disposed)
            {
                // Timer and thread-pool threads that run after disposal simply return.
                return;
            }

            try
            {
                Interlocked.Increment(ref this.evictionInProgressCount);

                // Only the thread that raised the count to 1 sweeps; others skip and still
                // decrement in finally.
                if (this.evictionInProgressCount == 1) // no other threads evicting objects right now.
                {
                    // Expired entries are collected under the lock, but disposed after it is
                    // released, so Dispose code never runs while holding the lock.
                    IList<CacheObject<TObject>> expiredObjects = null;
                    lock (ObjectCache<TObject>._locker)
                    {
                        // identify all the items in the cache that are invalid.
                        expiredObjects = cache.Where(co => !co.IsValid).ToList();

                        // remove all items in the list that are invalid.
                        cache.RemoveAll(co => expiredObjects.Contains(co));
                    }

                    // if any of the invalid items are IDisposable dispose of them, this should trigger their disposal.
                    foreach (IDisposable d in expiredObjects.Select(co => co.Value).OfType<IDisposable>())
                    {
                        d.Dispose();
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref this.evictionInProgressCount);
            }
        }

        /// <summary>
        /// Add an item to the cache.
        /// </summary>
        public void Enqueue(TObject item, TimeSpan lifeTime)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            this.Add(item, lifeTime);
        }
        public void Enqueue(TObject item)
        {
            this.Enqueue(item, DefaultObjectLifeTime);
        }
        /// <summary>
        /// Return the next available object in the cache.
        /// </summary>
        /// <returns>TObject or null if no objects in cache</returns>
        public TObject Dequeue()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            TObject obj = default(TObject);
            lock (ObjectCache<TObject>._locker)
            {
                if (cache.Count > 0)
                {
                    // Need to capture this, otherwise System.Core.dll throws a NullReferenceException, though a NullReference should not be able to
                    // be thrown in this case.
                    CacheObject<TObject> entry = cache.FirstOrDefault(co => co.IsValid);
                    if (entry != null)
                    {
                        obj = entry.Value;
                        cache.Remove(entry);
                    }
                }
            }
            // Returns default(TObject) when the cache is empty or everything has expired.
            return obj;
        }

        /// <summary>
        /// Gets the number of elements contained within the collection
        /// </summary>
        public int Count
        {
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }

                // Counts only valid entries, so Count can be smaller
                // than the list until the next sweep.
                lock (ObjectCache<TObject>._locker)
                {
                    return cache.Count(co => co.IsValid);
                }
            }
        }

        /// <summary>
        /// Property to get/set the time span value that an item is going to live in the cache.
        /// </summary>
        public TimeSpan DefaultObjectLifeTime { get; set; }

        /// <summary>
        /// Determines the index of a specific item in the <see cref="T:System.Collections.Generic.IList`1" />.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.IList`1" />.</param>
        /// <returns>
        /// The index of <paramref name="item" /> if found in the list; otherwise, -1.
        /// </returns>
        public int IndexOf(TObject item)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            lock (ObjectCache<TObject>._locker)
            {
                // The index among valid entries, as the indexer counts them. Throws when a stored
                // Value is null.
                var validEntries = (from co in cache where co.IsValid select co).ToList();
                var entry = (from co in validEntries where co.Value.Equals(item) select co).FirstOrDefault();
                if (entry != null)
                {
                    return validEntries.IndexOf(entry);
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Inserts an item to the <see cref="T:System.Collections.Generic.IList`1" /> at the specified index.
        /// Inserts the item with the default time to live value into the cache.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="item" /> should be inserted.</param>
        /// <param name="item">The object to insert into the <see cref="T:System.Collections.Generic.IList`1" />.</param>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index" /> is not a valid index in the <see cref="T:System.Collections.Generic.IList`1" />.</exception>
        /// <exception cref="T:System.NotSupportedException">
        /// The <see cref="T:System.Collections.Generic.IList`1" /> is read-only.</exception>
        public void Insert(int index, TObject item)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            // Index counts valid entries only, as the indexer does.
            this.Insert(index, item, DefaultObjectLifeTime);
        }

        /// <summary>
        /// Remove the item at the specified index.
        /// </summary>
        /// <param name="index">index to remove the item from.</param>
        public void RemoveAt(int index)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            CacheObject<TObject> removed = null;
            lock (ObjectCache<TObject>._locker)
            {
                // Index counts valid entries only, as the indexer does; an out-of-range index
                // throws from ElementAt.
                removed = cache.Where(co => co.IsValid).ElementAt(index);
                cache.Remove(removed);
            }

            if (removed != null && CollectionChanged != null)
            {
                CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, removed.Value));
            }
        }

        /// <summary>
        /// Indexer to determine if an item is in the list or to find an item by index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public TObject this[int index]
        {
            // get the item at the specified index.
            get
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }

                lock (ObjectCache<TObject>._locker)
                {
                    // Index counts only valid entries, so indexes shift when items expire.
                    var coll = (from cacheObject in cache
                                where cacheObject.IsValid
                                select cacheObject.Value);

                    return coll.ElementAt(index);
                }
            }

            set
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }

                lock (ObjectCache<TObject>._locker)
                {
                    var expiredRemoved = cache.Where(co => co.IsValid);

                    // An index equal to the count passes this check; ElementAt below then throws
                    // ArgumentOutOfRangeException.
                    if (index > expiredRemoved.Count())
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                    var indexOf = cache.IndexOf(expiredRemoved.ElementAt(index));

                    if (indexOf == -1)
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                    // Keeps the old entry's expiry time.
                    CacheObject<TObject> obj = new CacheObject<TObject>(cache[indexOf]) { Value = value };
                    cache[indexOf] = obj;
                }
            }
        }

        /// <summary>
        /// Add an item to the collection.
        /// </summary>
        /// <param name="item"></param>
        public void Add(TObject item)
        {
            Add(item, DefaultObjectLifeTime);
        }

        /// <summary>
        /// Empty the entire cache.
        /// </summary>
        public void Clear()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            lock (ObjectCache<TObject>._locker)
            {
                // Does not dispose the removed values.
                cache.Clear();
            }

            if (CollectionChanged != null)
            {
                CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Check if an item is contained within the cache.
        /// </summary>
        /// <param name="item"></param>
        public bool Contains(TObject item)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            lock (ObjectCache<TObject>._locker)
            {
                var entry = (from co in cache where (co.IsValid && co.Value.Equals(item)) select co).FirstOrDefault();

                return entry != null;
            }
        }

        /// <summary>
        /// Copy the contents of the collection into an array.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(TObject[] array, int arrayIndex)
        {
            lock (ObjectCache<TObject>._locker)
            {
                var coll = (from cacheObject in cache
                            where cacheObject.IsValid
                            select cacheObject.Value);

                // Copies valid values only. The query runs twice, so an item expiring between the
                // two runs changes the copy count.
                Array.Copy(coll.ToArray(), 0, array, arrayIndex, coll.Count());
            }
        }

        public bool IsReadOnly
        {
            // The cache is always writable.
            get { return false; }
        }

        public bool Remove(TObject item)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            bool removed = false;
            lock (ObjectCache<TObject>._locker)
            {
                // Matches expired entries too.
                var entry = (from co in cache where EqualityComparer<TObject>.Default.Equals(co.Value, item) select co).FirstOrDefault();
                if (entry != null)
                {
                    removed = cache.Remove(entry);
                }
            }

            if (removed && CollectionChanged != null)
            {
                CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item));
            }

            // when an item is removed from the cache verify if any items are expired and need to be removed from the collection.
            System.Threading.ThreadPool.QueueUserWorkItem(this.EvictExpiredObjects);

            return removed;
        }

        public IEnumerator<TObject> GetEnumerator()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            IEnumerable<CacheObject<TObject>> validEntries = null;

            // Snapshot under the lock so callers can enumerate without holding it; entries are
            // checked again because they may expire during enumeration.
            lock (ObjectCache<TObject>._locker)
            {
                validEntries = (from co in cache where co.IsValid select co).ToList();
            }

            foreach (var cacheObject in validEntries)
            {
                if (cacheObject.IsValid)
                {
                    yield return cacheObject.Value;
                }
            }

            // when the list is enumerated over verify if any items are in the list that need to be evicted.
            System.Threading.ThreadPool.QueueUserWorkItem(this.EvictExpiredObjects);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

        private Int32 evictionInProgressCount;

        volatile bool disposed;

        private System.Threading.Timer evictionTimer;

        private List<CacheObject<TObject>> cache;
    }
}
