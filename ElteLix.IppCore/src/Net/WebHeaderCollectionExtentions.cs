/*
 * Exposes WebHeaderCollection's non-public SetInternal(string, string) as an extension method. The
 * method is found once by reflection when the class is first used and is then invoked on each
 * call.
 */
using System;
using System.Net;
using System.Reflection;

namespace ElteLix.IppCore.Net
{
    static class WebHeaderCollectionExtentions
    {
        static MethodInfo miSetInternal = typeof(WebHeaderCollection).GetMethod("SetInternal", BindingFlags.NonPublic | BindingFlags.Instance,
            null, new Type[] { typeof(string), typeof(string) }, new ParameterModifier[0]);

        public static void SetInternal(this WebHeaderCollection headers, string name, string value)
        {
            try
            {
                miSetInternal.Invoke(headers, new object[] { name, value });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the exception raised inside SetInternal rather than the reflection
                // wrapper, so callers see the real error type.
                if (ex.InnerException != null)
                {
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
