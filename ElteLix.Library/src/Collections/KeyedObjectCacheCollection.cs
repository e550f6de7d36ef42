/*
 * Cache keyed by a value that keySelector derives from each item, stored in a dictionary guarded
 * by the base lock. The methods that take items convert them to keys and forward to the key-based
 * overloads. Only key-based adds and removes raise CollectionChanged, and they raise it while the
 * lock is held. TryGet and ContainsKey treat lapsed entries as missing, and those entries stay
 * stored until a sweep removes them. AddOrReplace overwrites an existing entry under the same
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ElteLix.Library.ExtensionMethods;

namespace ElteLix.Library.Collections
{
	public class KeyedObjectCacheCollection<TKey, TItem> : BaseObjectCacheCollection<TItem>
	{
		private readonly Func<TItem, TKey> keySelector;
		private readonly IEqualityComparer<TKey> comparer;
		private readonly IDictionary<TKey, CacheObject<TItem>> dictionary;

		protected KeyedObjectCacheCollection(Func<TItem, TKey> keySelector)
			: this(keySelector, EqualityComparer<TKey>.Default)
		{
		}

		protected KeyedObjectCacheCollection(Func<TItem, TKey> keySelector, IEqualityComparer<TKey> comparer)
		{
			// When the selector is null, a selector that throws NotImplementedException takes its
			// place, so the error appears at the first item-based call and not at construction.
			this.keySelector = keySelector ?? (o => { throw new NotImplementedException("Key selector not implemented"); });
			this.comparer = comparer ?? EqualityComparer<TKey>.Default;

			// The dictionary uses the same comparer, so any two keys that it judges equal count as
			// the same entry.
			this.dictionary = new Dictionary<TKey, CacheObject<TItem>>(this.comparer);
		}

		protected override IEnumerable<CacheObject<TItem>> CacheItems
		{
			get
			{
				return this.Synchronize(() => this.dictionary.Values.ToList());
			}
		}

		public override int CacheSize
		{
			get
			{
				// Counts every stored entry, including lapsed ones.
				return this.Synchronize(() => this.dictionary.Count);
			}
		}

		#region Collection Methods
		public virtual bool Add(TKey key, TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			return this.Synchronize(() =>
			{
				// On a duplicate key this returns false and keeps the existing entry, even if its
				// token has lapsed.
				if (!this.dictionary.ContainsKey(key))
				{
					this.dictionary.Add(key, new CacheObject<TItem>(item, objectLifetimeToken));

					// The event is raised inside the lock, so handlers run while it is held.
					this.CollectionChanged.TryInvoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
					return true;
				}

				return false;
			});
		}

		public override bool Add(TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			return this.Add(this.keySelector(item), item, objectLifetimeToken);
		}

		public virtual bool Remove(TKey key)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			return this.Synchronize(() =>
			{
				if (this.dictionary.ContainsKey(key))
				{
					var item = this.dictionary[key];

					// When an entry is found, it is removed and its stored value goes into the
					// Remove event.
					if (item != null)
					{
						if (this.dictionary.Remove(key))
						{
							this.CollectionChanged.TryInvoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item.Value));

							return true;
						}
					}
				}

				return false;
			});
		}

		public override bool Remove(TItem item)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			// Removal goes by the derived key, so an entry with the same key is removed even when
			// its stored value is a different object.
			return this.Remove(this.keySelector(item));
		}

		public virtual bool ContainsKey(TKey key)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			return this.Synchronize(() =>
			{
				CacheObject<TItem> cacheObject;

				// A key that is still stored but whose token has lapsed reports false.
				return this.dictionary.TryGetValue(key, out cacheObject) && cacheObject.LifeTimeToken.IsCurrent;
			});
		}

		public override bool Contains(TItem item)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			return this.ContainsKey(this.keySelector(item));
		}

		public override void Clear()
		{
			// Clear does not check the disposed flag and raises no event.
			Synchronize(() => this.dictionary.Clear());
		}

		public override event EventHandler<NotifyCollectionChangedEventArgs> CollectionChanged;
		#endregion Collection Methods

		#region Dictionary Methods
		public bool AddOrReplace(TKey key, TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();

			return this.Synchronize(() =>
			{
				// Add takes the lock again on the same thread, which works because the lock is
				// reentrant. When the key already exists, the entry is overwritten with the new
				// token and no event is raised; either path returns true.
				if (!this.Add(key, item, objectLifetimeToken))
				{
					this.dictionary[key] = new CacheObject<TItem>(item, objectLifetimeToken);
				}

				return true;
			});
		}

		public bool AddOrReplace(TItem item, IObjectLifetimeToken objectLifetimeToken)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			return this.AddOrReplace(this.keySelector(item), item, objectLifetimeToken);
		}

		public bool TryGet(TKey key, out TItem item)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			this.ScheduleCheckObjectlifetimeTokens();
			// An out parameter cannot be captured in a lambda, so this local carries the value out
			// of the lock.
			var itemRetrieved = default(TItem);

			var result = this.Synchronize(() =>
			{
				CacheObject<TItem> cacheObject;

				if (this.dictionary.TryGetValue(key, out cacheObject) && cacheObject.LifeTimeToken.IsCurrent)
				{
					// The token is renewed and then checked again, so the result reflects its
					// state after renewal.
					cacheObject.LifeTimeToken.Renew();
					itemRetrieved = cacheObject.Value;

					return cacheObject.LifeTimeToken.IsCurrent;
				}

				itemRetrieved = default(TItem);
				return false;
			});

			item = itemRetrieved;

			return result;
		}
		#endregion Dictionary Methods
	}
}
