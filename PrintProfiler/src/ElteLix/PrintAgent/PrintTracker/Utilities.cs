using System;
using System.Collections.Generic;


namespace ElteLix.PrintAgent.PrintTracker
{
    static class Utilities
    {
        /// <summary>
        /// Searches for the specified string in a list of strings using ignore-case comparison
        /// </summary>
        ///
        /// <param name="stringList">
        /// List of strings to search
        /// </param>
        ///
        /// <param name="item">
        /// Value to search for
        /// </param>
        ///
        /// <returns>
        /// Zero-based index number of the element in the list that matches value
        /// if found; otherwise, -1.
        /// </returns>

        public static int FindIndexCaseInsensitive(List<string> stringList, string item)
        {
            // A null list throws, but a null item is allowed and matches only null entries,
            // because String.Equals accepts two nulls.
            if (null == stringList)
            {
                throw new ArgumentNullException("stringList");
            }

            return stringList.FindIndex(delegate (string match)
            {
                // The comparison uses the current culture, so the same strings can match
                // differently on machines with different locale settings.
                return String.Equals(match, item, StringComparison.CurrentCultureIgnoreCase);
            }
            );
        }
    } // End of class Utilities
} // end of namespace
