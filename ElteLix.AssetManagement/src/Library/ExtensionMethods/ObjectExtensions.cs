/*
 * Null-conditional helpers. IfNull substitutes a value or runs an action when the receiver is
 * null, IfNotNull runs the delegate only on a non-null receiver and otherwise returns
 * default(TResult), and As casts to a reference type, yielding null instead of throwing.
 */
using System;

// ReSharper disable once CheckNamespace
namespace ElteLix.AssetManagement.Library.ExtensionMethods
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
                onValueNull();
        }

        public static void IfNotNull<T>(this T value, Action<T> action)
        {
            if (value != null)
                action(value);
        }

        public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> action)
        {
            return (value == null) ? default(TResult) : action(value);
        }

        public static T As<T>(this object value) where T : class
        {
            return value as T;
        }
    }
}
