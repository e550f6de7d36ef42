/*
 * Uses an IList as a stack whose top is the last element. On an empty list, TryPop returns a
 * fallback instead of throwing: default(T) unless another value is given.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.Library.ExtensionMethods
{
	public static class IListExtensions
	{
		public static void Push<T>(this IList<T> list, T item)
		{
			ArgumentValidator.ValidateArgumentNotNull("list", list);

			list.Add(item);
		}

		public static T Pop<T>(this IList<T> list)
		{
			ArgumentValidator.ValidateArgumentNotNull("list", list);

			// On an empty list, Last throws InvalidOperationException before anything is removed.
			var item = list.Last();
			list.RemoveAt(list.Count - 1);

			return item;
		}

		public static T TryPop<T>(this IList<T> list, T emptyValue)
		{
			ArgumentValidator.ValidateArgumentNotNull("list", list);
			if (list.Count <= 0) return emptyValue;

			return list.Pop();
		}

		public static T TryPop<T>(this IList<T> list)
		{
			ArgumentValidator.ValidateArgumentNotNull("list", list);

			return list.TryPop(default(T));
		}
	}
}
