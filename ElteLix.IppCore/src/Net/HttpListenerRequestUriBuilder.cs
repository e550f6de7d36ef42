/*
 * Builds request URIs by calling the framework's internal
 * System.Net.HttpListenerRequestUriBuilder.GetRequestUri through reflection. The method is
 * resolved once, in the static constructor.
 */
using System;
using System.Reflection;

namespace ElteLix.IppCore.Net
{
    class HttpListenerRequestUriBuilder
    {
        static MethodInfo miGetRequestUri;

        static HttpListenerRequestUriBuilder()
        {
            var netAssembly = typeof(System.Net.HttpListener).Assembly;
            var type = netAssembly.GetType("System.Net.HttpListenerRequestUriBuilder");
            miGetRequestUri = type.GetMethod("GetRequestUri", BindingFlags.Static | BindingFlags.Public);
        }

        internal static Uri GetRequestUri(string raw_url, string scheme, string authority, string localPath, string query)
        {
            try
            {
                return (Uri)(miGetRequestUri.Invoke(null, new object[] { raw_url, scheme, authority, localPath, query }));
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                {
                    // Unwraps the reflection wrapper so callers see the exception that
                    // GetRequestUri itself threw; when there is no inner exception, the wrapper is
                    // rethrown as is.
                    throw ex.InnerException;
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
