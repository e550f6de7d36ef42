/*
 * LINQ-style helpers for iterating, removing duplicates by key and finding positions in any
 * sequence. FindIndex and IndexOf count positions while enumerating, so they return zero-based
 * indices, or -1 when nothing matches, for any IEnumerable and not just lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class IEnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
        {
            foreach (var item in collection)
                action(item);
        }

        /// <summary>
        /// Each element of the non-generic sequence is cast to T, and an element of another type
        /// throws InvalidCastException.
        /// </summary>
        public static void ForEach<T>(this IEnumerable collection, Action<T> action)
        {
            foreach (T item in collection)
                action(item);
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            // A null comparer makes the HashSet use the default equality for TKey.
            return DistinctBy(source, keySelector, null);
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            return DistinctByImpl(source, keySelector, comparer);
        }

        /// <summary>
        /// Lazy, so nothing runs until enumeration, and the first element with each key wins: keys
        /// 1, 2, 1 yield only the first and second elements.
        /// </summary>
        private static IEnumerable<TSource> DistinctByImpl<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            var knownKeys = new HashSet<TKey>(comparer);
            foreach (var element in source)
            {
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
            }
        }

        public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            if (items == null) throw new ArgumentNullException("items");
            if (predicate == null) throw new ArgumentNullException("predicate");

            int retVal = 0;
            foreach (var item in items)
            {
                if (predicate(item)) return retVal;
                retVal++;
            }
            return -1;
        }

        public static int IndexOf<T>(this IEnumerable<T> items, T item)
        {
            return items.FindIndex(i => EqualityComparer<T>.Default.Equals(item, i));
        }

        /// <summary>
        /// Returned indices count from the start of the sequence, not from startIndex. Count() is
        /// called twice, so the sequence may be enumerated several times. With 5 items, startIndex
        /// 2 and count 3 check items 2 to 4, while count 4 throws because 2 &gt; 5 - 4.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> items, int startIndex, int count, Predicate<T> predicate)
        {
            if (startIndex > items.Count())
                throw new ArgumentOutOfRangeException("startIndex");
            if (count < 0 || startIndex > (items.Count() - count))
                throw new ArgumentOutOfRangeException("count");
            if (predicate == null)
                throw new ArgumentNullException("predicate");

            int retVal = startIndex;
            foreach (var item in items.Skip(startIndex).Take(count))
            {
                if (predicate(item)) return retVal;
                retVal++;
            }
            return -1;
        }

        /// <summary>
        /// Searches from startIndex to the end; a startIndex equal to the item count searches
        /// nothing and returns -1.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> items, int startIndex, Predicate<T> predicate)
        {
            return items.FindIndex(startIndex, items.Count() - startIndex, predicate);
        }
    }
}
