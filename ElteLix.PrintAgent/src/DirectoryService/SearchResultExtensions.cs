/*
 * Reads property values with fallbacks, either from a string dictionary or from a SearchResult,
 * returning a default value or an empty sequence when the property is absent.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.DirectoryService
{
    public static class SearchResultExtensions
    {
        public static string GetPropertyValue(this Dictionary<string, string> searchResult, string propertyName, string defaultValue = "")
        {
            if (!searchResult.ContainsKey(propertyName))
            {
                return defaultValue;
            }
            return searchResult[propertyName];
        }
        public static T GetPropertyValue<T>(this SearchResult searchResult, string propertyName, T defaultValue = default(T))
        {       
            if (!searchResult.Properties.Contains(propertyName))
            {
                return defaultValue;
            }

            // Only the first value of a multi-valued property is returned. The cast throws
            // InvalidCastException when the stored value is not a T.
            return (T)searchResult.Properties[propertyName][0];
        }

        public static IEnumerable<T> GetPropertyValues<T>(this SearchResult searchResult, string propertyName)
        {
            if (!searchResult.Properties.Contains(propertyName))
            {
                return Enumerable.Empty<T>();
            }

            // Cast is lazy, so a wrong T throws only when the sequence is enumerated, not here.
            return searchResult.Properties[propertyName].Cast<T>();
        }
    }
}
