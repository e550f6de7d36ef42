/*
 * Adds search helpers to DirectorySearcher. Each helper sets the filter from a format string and
 * values via FormatFilter, appends the properties to load, and runs the search.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace ElteLix.PrintAgent.DirectoryService
{
    public static class DirectorySearcherExtensions
    {
        /// <summary>
        /// This is an iterator, so nothing, not even setting the filter, happens until the caller
        /// starts enumerating. The result collection is disposed when enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public static IEnumerable<SearchResult> FindAll(
            this DirectorySearcher searcher,
            string filterFormat, object[] filterValues,
            string[] propertiesToLoad, int sizeLimit)
        {
            searcher.Filter = filterFormat.FormatFilter(filterValues);
            // Appends to the searcher's existing load list without clearing it.
            searcher.PropertiesToLoad.AddRange(propertiesToLoad);
            searcher.SizeLimit = sizeLimit;

            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    yield return result;
                }
            }
        }

        public static SearchResult FindOne(
            this DirectorySearcher searcher,
            string filterFormat, object[] filterValues,
            string[] propertiesToLoad)
        {
            searcher.Filter = filterFormat.FormatFilter(filterValues);
            searcher.PropertiesToLoad.AddRange(propertiesToLoad);

            return searcher.FindOne();
        }
    }
}
