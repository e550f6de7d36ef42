/*
 * Contract for a disposable, enumerable cache of items, each added with its own lifetime token,
 * that exposes a CollectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ElteLix.Library.Collections
{
    public interface IObjectCacheCollection<TItem> : IEnumerable<TItem>, IDisposable
    {
        bool Add(TItem item, IObjectLifetimeToken objectLifetimeToken);
        bool Remove(TItem item);
        bool Contains(TItem item);
        void Clear();

        event EventHandler<NotifyCollectionChangedEventArgs> CollectionChanged;
    }
}
