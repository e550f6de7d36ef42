/*
 * FIFO cache kept in a linked list under the base lock. Enqueue and Dequeue raise
 * CollectionChanged inside the lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ElteLix.Library.ExtensionMethods;

namespace ElteLix.Library.Collections
{
	/// <summary>
	/// Enqueue appends at the tail and Dequeue takes from the head, so the earliest
	/// enqueued current item comes out first.
	/// </summary>
	public class QueueObjectCacheCollection<TItem> : BaseObjectCacheCollection<TItem>
	{
		private readonly LinkedList<CacheObject<TItem>> values;

		protected QueueObjectCacheCollection()
		{
			this.values = new LinkedList<CacheObject<TItem>>();
		}

		#region Queue Methods
		protected override IEnumerable<CacheObject<TItem>> CacheItems
		{
			get
			{
				return this.Synchronize(() => values.ToList());
			}
		}

		public override int CacheSize
		{
			get
			{
				return this.Synchronize(() => this.values.Count);
			}
		}

		public override event EventHandler<NotifyCollectionChangedEventArgs> CollectionChanged;

		public void Enqueue(TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			Synchronize(() =>
			{
				// The token is not checked here, so an item that has already lapsed is still
				// appended.
				this.values.AddLast(new CacheObject<TItem>(item, objectLifetimeToken));
				this.CollectionChanged.TryInvoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
			});
		}

		public TItem Dequeue()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			return this.Synchronize(() =>
			{
				CacheObject<TItem> cacheItem = null;

				// Expired entries found at the head are discarded without being disposed and
				// without raising an event. The loop continues until it finds a current item or
				// the list is empty.
				while (this.values.Count != 0)
				{
					cacheItem = this.values.First.Value;
					this.values.RemoveFirst();

					if (cacheItem.LifeTimeToken.IsCurrent)
					{
						// Only a current item produces a Remove event, and it is raised while the
						// lock is held.
						this.CollectionChanged.TryInvoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, cacheItem.Value));
						return cacheItem.Value;
					}
				}

				// An empty queue returns default(TItem) instead of throwing, which matches a
				// stored default value.
				return default(TItem);
			});
		}
		#endregion

		#region Collection Methods
		public override bool Add(TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			this.Enqueue(item, objectLifetimeToken);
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
				var comparer = new CacheObjectItemComparer();
				var cacheItem = this.values.FirstOrDefault(o => comparer.Equals(o.Value, item));

				// Removes the first match by value, raises no event and ignores the token.
				return cacheItem != null && this.values.Remove(cacheItem);
			});
		}

		public override bool Contains(TItem item)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			// As in the other collections, CacheObjectComparer ignores tokens, so lapsed entries
			// still match.
			var cacheItem = new CacheObject<TItem>(item, null);

			return CacheItems.Contains(cacheItem, new CacheObjectComparer());
		}

		public override void Clear()
		{
			// Raises no event and does not check the disposed flag.
			Synchronize(() =>
			{
				this.values.Clear();
			});
		}
		#endregion Collection Methods
	}
}
