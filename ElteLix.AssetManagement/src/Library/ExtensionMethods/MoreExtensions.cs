using System;
using System.Collections;
using System.Net;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class EmptyExtensions
    {
        /// <summary>
        /// True for null or "".
        /// </summary>
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// True for null or a sequence without elements.
        /// </summary>
        public static bool IsEmpty(this IEnumerable values)
        {
            return values == null || !values.GetEnumerator().MoveNext();
        }
    }

    public static class IPAddressExtensions
    {
        /// <summary>
        /// The address without an IPv6 scope id (fe80::1%3 gives fe80::1); IPv4 addresses are
        /// returned as they are.
        /// </summary>
        public static IPAddress WithoutScopeId(this IPAddress address)
        {
            if (address == null || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || address.ScopeId == 0)
                return address;
            return new IPAddress(address.GetAddressBytes());
        }
    }

    public static class ObjectResultExtensions
    {
        /// <summary>
        /// The action's result when value is not null, otherwise the alternative's result.
        /// </summary>
        public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> action, Func<TResult> onValueNull)
        {
            return value != null ? action(value) : onValueNull();
        }
    }
}

namespace ElteLix.AssetManagement
{
    using ElteLix.AssetManagement.Library.Instrumentation;

    public static class InstrumentationExtensions
    {
        /// <summary>
        /// Reports one occurrence of the event.
        /// </summary>
        public static void Report(this IInstrumentation instrumentation, string eventSource)
        {
            instrumentation.Report(eventSource, 1);
        }
    }
}
