/*
 * Checks the lifetime-token caches from ObjectCacheManager and the obsolete ObjectCache list.
 * Expired items are hidden from reads and removed and disposed by a sweep, and reads renew the
 * tokens of current items. List indexes count only live items, and the queue returns items in FIFO
 * order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ElteLix.Library.Collections;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class ObjectCacheTests
    {
        private class Item : IDisposable
        {
            public string Name;
            public bool Disposed;
            public void Dispose() { Disposed = true; }
        }

        [Fact]
        public void ExpiredItemsAreRemovedAndDisposedByTheSweep()
        {
            var cache = ObjectCacheManager.CreateKeyedObjectCacheCollection<string, Item>(item => item.Name);
            var expired = new Item { Name = "expired" };
            var kept = new Item { Name = "kept" };
            // A negative lifetime makes the token expire as soon as it is added.
            cache.Add(expired, new AbsoluteLifetimeToken(TimeSpan.FromSeconds(-1)));
            cache.Add(kept, new PerpetualLifetimeToken());

            Item found;
            // The expired item is not returned even before any sweep has run.
            Assert.False(cache.TryGet("expired", out found));
            Assert.True(cache.TryGet("kept", out found));

            // The sweep is what disposes expired items and removes them from the collection. A
            // perpetual token keeps its item.
            cache.CheckObjectLifetimeTokens();

            Assert.True(expired.Disposed);
            Assert.False(kept.Disposed);
            Assert.False(cache.ContainsKey("expired"));
            Assert.Equal(new[] { kept }, cache);
        }

        [Fact]
        public void IndexesCountOnlyItemsThatHaveNotExpired()
        {
            // ObjectCache<T> is obsolete as an error, so it is reached through its list interface.
            var type = typeof(ObjectCacheManager).Assembly.GetType("ElteLix.Library.Collections.ObjectCache`1").MakeGenericType(typeof(string));
            var cache = (IList<string>)Activator.CreateInstance(type, TimeSpan.FromHours(1));
            // The Add overload that takes a per-item lifetime is not on IList, so it is called
            // through reflection.
            type.GetMethod("Add", new[] { typeof(string), typeof(TimeSpan) }).Invoke(cache, new object[] { "old", TimeSpan.FromMilliseconds(200) });
            cache.Add("kept");
            // The wait of 400 ms is twice the 200 ms lifetime, so "old" has expired but is still
            // stored.
            Thread.Sleep(400);   // "old" has expired, and the next sweep is an hour away

            Assert.Equal("kept", cache[cache.IndexOf("kept")]);
            // With "old" hidden, "kept" is at index 0. Inserting there gives [first, kept], and
            // IndexOf("kept") then returns 1. That index is removed, leaving only "first".
            cache.Insert(cache.IndexOf("kept"), "first");
            cache.RemoveAt(cache.IndexOf("kept"));
            Assert.Equal(new[] { "first" }, cache);
        }

        private class CountingToken : IObjectLifetimeToken
        {
            /// <summary>
            /// The test sets IsCurrent by hand to choose whether the cache treats the item as live.
            /// </summary>
            public bool IsCurrent { get; set; }
            public int Renewals;
            public void Renew() { Renewals++; }
        }

        [Fact]
        public void ReadingRenewsCurrentItemsAndSkipsStaleOnes()
        {
            var current = new CountingToken { IsCurrent = true };
            var stale = new CountingToken { IsCurrent = false };
            var cache = ObjectCacheManager.CreateObjectCacheCollection<string>();
            cache.Add("current", current);
            cache.Add("stale", stale);

            // This single enumeration renews the current token once and skips the stale item
            // without renewing it.
            Assert.Equal(new[] { "current" }, cache);
            Assert.Equal(1, current.Renewals);
            Assert.Equal(0, stale.Renewals);
        }

        [Fact]
        public void QueueDequeuesInTheOrderItemsWereEnqueued()
        {
            var queue = ObjectCacheManager.CreateQueueObjectCacheCollection<string>();
            queue.Enqueue("first", new PerpetualLifetimeToken());
            queue.Enqueue("second", new PerpetualLifetimeToken());
            queue.Enqueue("third", new PerpetualLifetimeToken());

            Assert.Equal("first", queue.Dequeue());
            Assert.Equal("second", queue.Dequeue());
            Assert.Equal("third", queue.Dequeue());
            // Dequeue on an empty queue returns null and does not throw.
            Assert.Null(queue.Dequeue());
        }
    }
}
