/*
 * Provides the shared logic for caches whose entries each carry a lifetime token. Subclasses keep
 * the storage and supply a snapshot of it through CacheItems, plus their own Add, Remove, Contains
 * and Clear. The base class limits reads to entries whose token is current, and it renews the
 * token of each value it hands out. ScheduleCheckObjectlifetimeTokens starts a background sweep,
 * and an interlocked counter keeps it to one sweep at a time. The sweep removes lapsed entries
 * through the subclass Remove and disposes values that implement IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.Library.Collections
{
	public abstract class BaseObjectCacheCollection<TItem> : IObjectCacheCollection<TItem>, IObjectLifetimeTokenChecker
	{
		protected abstract IEnumerable<CacheObject<TItem>> CacheItems { get; }

		/// <summary>
		/// Each public member checks this flag first and throws ObjectDisposedException once it is
		/// set.
		/// </summary>
		protected volatile bool disposed;
		private readonly object synchronizationObject;
		/// <summary>
		/// Works as a gate for the sweep: 0 means idle and 1 means a sweep task is running.
		/// </summary>
		private long objectLifetimeTokenCheck;

		/// <summary>
		/// Pairs a stored value with its token; the equality comparers below look only at Value.
		/// </summary>
		protected class CacheObject<TCacheItem> : ICloneable
		{
			public CacheObject(TCacheItem value, IObjectLifetimeToken lifeTimeToken)
			{
				this.LifeTimeToken = lifeTimeToken;
				this.Value = value;
			}

			#region Copy constructor
			internal CacheObject(CacheObject<TCacheItem> item)
			{
				this.LifeTimeToken = item.LifeTimeToken;
				this.Value = item.Value;
			}
			#endregion

			#region Properties
			public IObjectLifetimeToken LifeTimeToken { get; private set; }

			public TCacheItem Value { get; set; }
			#endregion

			public object Clone()
			{
				return new CacheObject<TCacheItem>(this);
			}
		}

		protected BaseObjectCacheCollection()
		{
			this.synchronizationObject = new object();
		}

		/// <summary>
		/// The finalizer passes false, so it does nothing; only an explicit Dispose sets the flag.
		/// </summary>
		~BaseObjectCacheCollection()
		{
			this.Dispose(disposing: false);
		}

		public virtual void Dispose()
		{
			this.Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!this.disposed)
				{
					this.disposed = true;
				}
			}
		}

		protected void ScheduleCheckObjectlifetimeTokens()
		{
			// With nothing stored there is nothing to sweep, so no task is started.
			if (this.CacheSize <= 0)
			{
				return;
			}

			try
			{
				// Worked case: the first caller raises 0 to 1 and starts the task, which brings
				// the counter back to 0 when it ends. A caller during the sweep gets 2 and drops
				// the counter straight back to 1, so no second task starts.
				var objectLifetimeTokenValue = Interlocked.Increment(ref this.objectLifetimeTokenCheck);

				if (objectLifetimeTokenValue == 1)
				{
					Task.Factory.StartNew(() =>
					{
						try
						{
							this.CheckObjectLifetimeTokens();
						}
						finally
						{
							Interlocked.Decrement(ref this.objectLifetimeTokenCheck);
						}
					});
				}
				else if (objectLifetimeTokenValue > 1)
				{
					Interlocked.Decrement(ref this.objectLifetimeTokenCheck);
				}
			}
			catch (Exception)
			{
				// If starting the task throws, the increment is undone so a later call can still
				// start a sweep.
				Interlocked.Decrement(ref this.objectLifetimeTokenCheck);
			}
		}

		public virtual void CheckObjectLifetimeTokens()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}

			// The lapsed entries are gathered into an array first, and each is then removed
			// through the subclass Remove, which can match by key or by value.
			var cacheItems = CacheItems.Where(item => !item.LifeTimeToken.IsCurrent).ToArray();

			foreach (var item in cacheItems)
			{
				this.Remove(item.Value);

				if (item.Value is IDisposable)
				{
					(item.Value as IDisposable).Dispose();
				}
			}
		}

		public IEnumerator<TItem> GetEnumerator()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			// Because this is an iterator, the disposed check runs on the first MoveNext rather
			// than at the call. Each value is checked again before it is yielded, since its token
			// can lapse while the caller is still iterating.
			var items = this.CacheItems.Where(item => item.LifeTimeToken.IsCurrent).ToArray();
			ScheduleCheckObjectlifetimeTokens();

			foreach (var item in items)
			{
				if (item.LifeTimeToken.IsCurrent)
				{
					item.LifeTimeToken.Renew();
					yield return item.Value;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public virtual void CopyTo(Array array, int index)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			// Select runs before Skip, so tokens are renewed even for the skipped items. Example:
			// with 5 current items and index 2, the last 3 are copied to array[0..2].
			var items = CacheItems
				.Where(item => item.LifeTimeToken.IsCurrent)
				.Select(item =>
				{
					item.LifeTimeToken.Renew();
					return item.Value;
				})
				.Skip(index)
				.ToArray();

			Array.Copy(items, array, items.Length);
			ScheduleCheckObjectlifetimeTokens();
		}

		public virtual int Count
		{
			get
			{
				if (this.disposed)
				{
					throw new ObjectDisposedException(GetType().FullName);
				}

				// Counts only current entries, so it can be lower than CacheSize, which also
				// counts lapsed entries that are still stored.
				return this.CacheItems.Count(item => item.LifeTimeToken.IsCurrent);
			}
		}

		public abstract int CacheSize { get; }

		public abstract bool Add(TItem item, IObjectLifetimeToken objectLifetimeToken);

		public abstract bool Remove(TItem item);

		public abstract bool Contains(TItem item);

		public abstract void Clear();

		public abstract event EventHandler<NotifyCollectionChangedEventArgs> CollectionChanged;

		/// <summary>
		/// Both overloads lock the same object. Monitor is reentrant, so code that is already
		/// inside Synchronize can call it again on the same thread.
		/// </summary>
		protected TResult Synchronize<TResult>(Func<TResult> function)
		{
			var result = default(TResult);

			lock (this.synchronizationObject)
			{
				result = function();
			}

			return result;
		}

		protected void Synchronize(Action action)
		{
			lock (this.synchronizationObject)
			{
				action();
			}
		}

		protected class CacheObjectItemComparer : IEqualityComparer<TItem>
		{
			#region Methods

			/// <summary>
			/// A null compares equal only to another null; otherwise the comparison falls to
			/// x.Equals.
			/// </summary>
			public bool Equals(TItem x, TItem y)
			{
				// first check for reference equality
				if (Object.ReferenceEquals(x, y))
				{
					return true;
				}
				// if one is null, but not both, return false.
				if (((Object)x == null) || ((Object)y == null))
				{
					return false;
				}

				return (x.Equals(y));
			}

			public int GetHashCode(TItem obj)
			{
				return (obj.GetHashCode());
			}

			#endregion
		}

		protected class CacheObjectComparer : CacheObjectItemComparer, IEqualityComparer<CacheObject<TItem>>
		{
			#region Methods

			public bool Equals(CacheObject<TItem> x, CacheObject<TItem> y)
			{
				// first check for reference equality
				if (Object.ReferenceEquals(x, y))
				{
					return true;
				}

				// if one is null, but not both, return false.
				if ((Object)x == null || (Object)y == null)
				{
					return false;
				}

				return base.Equals(x.Value, y.Value);
			}

			public int GetHashCode(CacheObject<TItem> obj)
			{
				// A null Value hashes to 0 before the call reaches the base GetHashCode, which
				// does not guard against null.
				return ((Object)obj.Value == null) ? 0 : base.GetHashCode(obj.Value);
			}

			#endregion
		}
	}
}
