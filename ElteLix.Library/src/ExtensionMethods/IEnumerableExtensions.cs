/*
 * Sequence helpers: ForEach over generic and non-generic sequences, DistinctBy keeping the first
 * element for each key, index searches that return -1 when nothing matches, and To, which converts
 * a non-generic sequence into a typed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.Library.ExtensionMethods
{
	public static class IEnumerableExtensions
	{
		public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
		{
			foreach (T item in collection)
			{
				action(item);
			}
		}

		public static void ForEach<T>(this System.Collections.IEnumerable collection, Action<T> action)
		{
			// Each item is cast to T, so an item of another type throws InvalidCastException
			// partway through the loop.
			foreach (T item in collection)
			{
				action(item);
			}
		}

		public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
		{
			return source.DistinctBy(keySelector, null);
		}
		public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
		{
			return DistinctByImpl(source, keySelector, comparer);
		}

		/// <summary>
		/// Deferred, so nothing runs until the result is enumerated. A null comparer means the
		/// default comparer for TKey; for example, keying "a", "bb", "c" by length yields "a",
		/// "bb".
		/// </summary>
		private static IEnumerable<TSource> DistinctByImpl<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
		{
			HashSet<TKey> knownKeys = new HashSet<TKey>(comparer);
			foreach (TSource element in source)
			{
				if (knownKeys.Add(keySelector(element)))
					yield return element;
			}
		}

		public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			if (items == null) throw new ArgumentNullException("items");
			if (predicate == null) throw new ArgumentNullException("predicate");

			var retVal = 0;
			foreach (var item in items)
			{
				if (predicate(item)) return retVal;
				retVal++;
			}
			return -1;
		}

		public static int IndexOf<T>(this IEnumerable<T> items, T item)
		{
			return items.FindIndex(i => { return EqualityComparer<T>.Default.Equals(item, i); });
		}

		public static int FindIndex<T>(this IEnumerable<T> items, int startIndex, int count, Predicate<T> predicate)
		{
			// Count() enumerates the whole sequence, and here it does so twice. With 5 items,
			// startIndex 2 allows a count of at most 3, and the returned index is counted from the
			// start of the sequence, not from startIndex.
			if (startIndex > items.Count()) throw new ArgumentOutOfRangeException("startIndex");
			if (count < 0 || startIndex > (items.Count() - count)) throw new ArgumentOutOfRangeException("count");
			if (predicate == null) throw new ArgumentNullException("predicate");

			var retVal = startIndex;
			foreach (var item in items.Skip(startIndex).Take(count))
			{
				if (predicate(item)) return retVal;
				retVal++;
			}
			return -1;
		}

		public static int FindIndex<T>(this IEnumerable<T> items, int startIndex, Predicate<T> predicate)
		{
			return items.FindIndex(startIndex, (items.Count() - startIndex), predicate);
		}


		/// <summary>
		/// Eager. Enums are parsed case-insensitively from the item's text, and other types go
		/// through Convert.ChangeType. An item that fails to convert is dropped, so "1", "x", "3"
		/// converted to int gives 1, 3.
		/// </summary>
		public static IEnumerable<TResult> To<TResult>(this System.Collections.IEnumerable list)
		{
			var returnList = new List<TResult>();

			foreach (var item in list)
			{
				try
				{
					if (typeof(TResult).IsEnum)
					{
						returnList.Add((TResult)Enum.Parse(typeof(TResult), item.ToString(), true));
					}
					else
					{
						var val = (TResult)Convert.ChangeType(item, typeof(TResult));
						returnList.Add(val);
					}
				}
				catch (Exception)
				{
					//swallow
				}
			}

			return returnList;
		}
	}
}
