/*
 * Process-wide singleton that creates cache collections and registers each one through a weak
 * reference. When the first collection is registered, a sweep is scheduled 15 minutes out. When
 * that sweep ends, its continuation clears the task field and schedules the next one, as long as
 * any registrations remain and no cancellation has been requested. Each sweep prunes registrations
 * whose targets have died and calls CheckObjectLifetimeTokens on each collection that is still
 * alive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.Library.Collections
{
	public class ObjectCacheManager : IObjectLifetimeTokenChecker, IDisposable
	{
		/// <summary>
		/// Built on first use, which is the first call to a factory method.
		/// </summary>
		private static readonly Lazy<ObjectCacheManager> instance = new Lazy<ObjectCacheManager>(() => new ObjectCacheManager());

		/// <summary>
		/// Weak references keep the manager from holding collections alive; dead entries are pruned
		/// at each sweep.
		/// </summary>
		private readonly List<WeakReference<IObjectLifetimeTokenChecker>> objectCacheCollection;
        private readonly object synchronizationObject;
		private Task objectLifetimeTokenCheckerTask;
		private readonly CancellationTokenSource cancellationTokenSource;

		protected static ObjectCacheManager Instance => instance.Value;

		private ObjectCacheManager()
		{
			this.objectCacheCollection = new List<WeakReference<IObjectLifetimeTokenChecker>>();
            this.synchronizationObject = new object();
			this.cancellationTokenSource = new CancellationTokenSource();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.objectLifetimeTokenCheckerTask != null)
				{
					this.objectLifetimeTokenCheckerTask.Dispose();
					this.objectLifetimeTokenCheckerTask = null;
				}

				if (this.cancellationTokenSource != null)
				{
					this.cancellationTokenSource.Dispose();
				}
			}
		}

		~ObjectCacheManager()
		{
			this.Dispose(false);
		}

		public virtual void CheckObjectLifetimeTokens()
		{
			// Any exception, including ObjectDisposedException from a disposed collection, is
			// swallowed and ends the pass for the collections that remain.
			try
			{
				IEnumerable<IObjectLifetimeTokenChecker> cacheCollection;

				lock (this.synchronizationObject)
				{
					// Pruning and the snapshot happen under the lock, and the checkers are called
					// outside it, so a slow sweep does not block Add.
					this.objectCacheCollection.RemoveAll(item => !item.IsAlive);
					cacheCollection = this.objectCacheCollection.Where(item => item.IsAlive).Select(item => item.Target).ToArray();
				}

				foreach (var cacheItem in cacheCollection)
				{
					cacheItem.CheckObjectLifetimeTokens();
				}
			}
			catch { }
		}

		protected void Add(IObjectLifetimeTokenChecker objectLifetimeChecker)
		{
			lock (this.synchronizationObject)
			{
				objectCacheCollection.Add(new WeakReference<IObjectLifetimeTokenChecker>(objectLifetimeChecker));
				// Runs while the lock is held; ScheduleObjectLifetimeChecker locks again, which
				// the reentrant lock allows.
				this.ScheduleObjectLifetimeChecker();
			}
		}

		private void ScheduleObjectLifetimeChecker()
		{
			var count = 0;

			lock (this.synchronizationObject)
			{
				count = this.objectCacheCollection.Count;
			}

			// The delay is 15 minutes, which is 900000 ms. The null task check lets only one
			// pending sweep exist, and a count of zero stops the cycle until the next Add.
			if (count != 0 && this.objectLifetimeTokenCheckerTask == null && !this.cancellationTokenSource.IsCancellationRequested)
			{
				this.objectLifetimeTokenCheckerTask = Task.Factory
					.StartNewDelayed((int)TimeSpan.FromMinutes(15).TotalMilliseconds, () => this.CheckObjectLifetimeTokens(), this.cancellationTokenSource.Token)
					.ContinueWith(task =>
					{
						this.objectLifetimeTokenCheckerTask = null;

						if (!this.cancellationTokenSource.IsCancellationRequested)
						{
							this.ScheduleObjectLifetimeChecker();
						}
					});
			}
		}

		/// <summary>
		/// The collection constructors are protected, so each factory builds a private subclass and
		/// registers it before returning it.
		/// </summary>
		public static KeyedObjectCacheCollection<TKey, TItem> CreateKeyedObjectCacheCollection<TKey, TItem>(Func<TItem, TKey> keySelector)
		{
			KeyedObjectCacheCollection<TKey, TItem> objectCacheCollection = new FactoryKeyedObjectCacheCollection<TKey, TItem>(keySelector);
			Instance.Add(objectCacheCollection);

			return objectCacheCollection;
		}

		public static ObjectCacheCollection<TItem> CreateObjectCacheCollection<TItem>()
		{
			ObjectCacheCollection<TItem> objectCacheCollection = new FactoryObjectCacheCollection<TItem>();
			Instance.Add(objectCacheCollection);

			return objectCacheCollection;
		}

		public static QueueObjectCacheCollection<TItem> CreateQueueObjectCacheCollection<TItem>()
		{
			QueueObjectCacheCollection<TItem> objectCacheCollection = new FactoryQueueObjectCacheCollection<TItem>();
			Instance.Add(objectCacheCollection);

			return objectCacheCollection;
		}

		/// <summary>
		/// These subclasses only expose the protected base constructors to the factories above.
		/// </summary>
		private class FactoryKeyedObjectCacheCollection<TKey, TItem> : KeyedObjectCacheCollection<TKey, TItem>
		{
			public FactoryKeyedObjectCacheCollection(Func<TItem, TKey> keySelector)
				: base(keySelector)
			{
			}
			public FactoryKeyedObjectCacheCollection(Func<TItem, TKey> keySelector, IEqualityComparer<TKey> comparer)
				: base(keySelector, comparer)
			{
			}
		}

		private class FactoryObjectCacheCollection<TItem> : ObjectCacheCollection<TItem>
		{
			public FactoryObjectCacheCollection()
			{
			}
		}

		private class FactoryQueueObjectCacheCollection<TItem> : QueueObjectCacheCollection<TItem>
		{
			public FactoryQueueObjectCacheCollection()
				: base()
			{
			}
		}
	}
}
