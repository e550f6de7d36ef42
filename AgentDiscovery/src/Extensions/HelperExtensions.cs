/*
 * Adds a shallow copy for string arrays: a new array of the same length receives the same
 * elements, so later writes to one array leave the other alone.
 */
using System;
using System.Collections.Generic;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Extensions
{
    public static class HelperExtensions
    {
        public static string[] Copy(this string[] source)
        {
            string[] result = new string[source.Length];
            source.CopyTo(result, 0);
            return result;
        }
    }
}
