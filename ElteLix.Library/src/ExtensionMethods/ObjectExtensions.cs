/*
 * Null-branching helpers. IfNull substitutes a value or runs an action when the value is null,
 * IfNotNull runs an action or maps the value and yields default(TResult) for null, and As casts
 * with the as operator.
 */
using System;

namespace ElteLix.Library.ExtensionMethods
{
	public static class ObjectExtensions
	{
		public static T IfNull<T>(this T value, Func<T> onValueNull)
		{
			return value == null ? onValueNull() : value;
		}

		public static void IfNull<T>(this T value, Action onValueNull)
		{
			if (value == null)
			{
				onValueNull();
			}
		}

		public static void IfNotNull<T>(this T value, Action<T> action)
		{
			if (value != null)
			{
				action(value);
			}
		}

		public static TResult IfNotNull<TObject, TResult>(this TObject value, Func<TObject,TResult> func)
		{
			return value != null ? func(value) : default(TResult);
		}

        public static T As<T>(this object value) where T : class
        {
            return value as T;
        }
	}
}
