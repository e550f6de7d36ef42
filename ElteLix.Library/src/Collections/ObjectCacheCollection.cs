/*
 * Cache that keeps entries in a list, which may hold the same value more than once. A separate
 * interlocked counter mirrors the list length, so CacheSize can be read without taking the lock.
 * Add, Remove and Clear change the list and the counter together under the base lock. Removal and
 * lookup compare values with the base comparers and ignore tokens.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using ElteLix.Library.ExtensionMethods;

namespace ElteLix.Library.Collections
{
	public class ObjectCacheCollection<TItem> : BaseObjectCacheCollection<TItem>
	{
		private readonly IList<CacheObject<TItem>> _values;
		/// <summary>
		/// Only changed inside Synchronize, next to the matching list change.
		/// </summary>
		private long _count;

		protected ObjectCacheCollection()
		{
			this._values = new List<CacheObject<TItem>>();
		}

		#region Collection Methods

		protected override IEnumerable<CacheObject<TItem>> CacheItems
		{
			get
			{
				return Synchronize(() => this._values.ToList());
			}
		}

		public override int CacheSize
		{
			get
			{
				return (int)Interlocked.Read(ref this._count);
			}
		}

		public override event EventHandler<NotifyCollectionChangedEventArgs> CollectionChanged;

		public override bool Add(TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			// A token that is already not current means nothing is stored, yet the Add event is
			// still raised and true returned.
			if (objectLifetimeToken.IsCurrent)
			{
				Synchronize(() =>
				{
					this._values.Add(new CacheObject<TItem>(item, objectLifetimeToken));
					Interlocked.Increment(ref this._count);
				});
			}

			this.CollectionChanged.TryInvoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
			return true;
		}

		public override bool Remove(TItem item)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();
			return this.Synchronize(() =>
			{
				// Removes the first entry whose value matches; the event is raised under the lock
				// before the list removal.
				var comparer = new CacheObjectItemComparer();
				var cacheItem = _values.FirstOrDefault(o => comparer.Equals(o.Value, item));

				if (cacheItem != null)
				{
					this.CollectionChanged.TryInvoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, cacheItem.Value));

					if (this._values.Remove(cacheItem))
					{
						Interlocked.Decrement(ref this._count);
						return true;
					}
				}

				return false;
			});
		}

		public override bool Contains(TItem item)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			// The probe has a null token because CacheObjectComparer compares only Value, so a
			// lapsed entry still counts as contained.
			var cacheItem = new CacheObject<TItem>(item, null);

			return CacheItems.Contains(cacheItem, new CacheObjectComparer());
		}

		public override void Clear()
		{
			Synchronize(() =>
			{
				this._values.Clear();
				// Resets the counter under the same lock as the list, so CacheSize matches the
				// list afterwards.
				Interlocked.Exchange(ref this._count, 0);
			});
		}
		#endregion Collection Methods
	}
}
