/*
 * Adapts a BlockingCollection into a Partitioner so that parallel consumers such as
 * Parallel.ForEach take items by consuming them. Each item is removed from the collection as it is
 * handed out, and a consumer waits while the collection is empty. Both extension methods build the
 * same private partitioner, which may carry a cancellation token. Enumeration ends when the
 * collection is marked complete and drained, or when the token is cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Threading;

namespace ElteLix.Library.ExtensionMethods
{
	public static class BlockingCollectionExtensions
	{
		public static Partitioner<T> GetConsumingPartitioner<T>(this BlockingCollection<T> collection)
		{
			return new BlockingCollectionPartitioner<T>(collection);
		}

		public static Partitioner<T> GetConsumingPartitioner<T>(this BlockingCollection<T> collection, CancellationToken cancellationToken)
		{
			return new BlockingCollectionPartitioner<T>(collection, cancellationToken);
		}

		private class BlockingCollectionPartitioner<T> : Partitioner<T>
		{
			private BlockingCollection<T> _collection;
			/// <summary>
			/// Nullable so that having no token selects the GetConsumingEnumerable overload without
			/// cancellation.
			/// </summary>
			private CancellationToken? _cancellationToken;

			internal BlockingCollectionPartitioner(BlockingCollection<T> collection, CancellationToken? cancellationToken = null)
			{
				ArgumentValidator.ValidateArgumentNotNull("collection", collection);

				_collection = collection;
				_cancellationToken = cancellationToken;
			}

			public override IEnumerable<T> GetDynamicPartitions()
			{
				if (_cancellationToken != null)
				{
					return _collection.GetConsumingEnumerable(_cancellationToken.Value);
				}

				return _collection.GetConsumingEnumerable();
			}

			public override IList<IEnumerator<T>> GetPartitions(int partitionCount)
			{
				if (partitionCount < 1)
				{
					throw new ArgumentException("partitionCount");
				}

				var dynamicPartitioner = GetDynamicPartitions();

				// Every partition gets its own enumerator over the one consuming enumerable; each
				// MoveNext removes an item, so no item reaches two partitions.
				return (from _ in Enumerable.Range(0, partitionCount) select dynamicPartitioner.GetEnumerator()).ToArray();
			}

			public override bool SupportsDynamicPartitions { get { return true; } }
		}
	}
}
