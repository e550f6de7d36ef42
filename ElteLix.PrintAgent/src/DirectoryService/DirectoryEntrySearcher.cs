using System;
using System.Collections.Generic;
using System.DirectoryServices;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.DirectoryService
{
    /// <summary>
    /// Runs one user or group search under a given entry and hands the whole result collection to
    /// subscribers in a single event.
    /// </summary>
    public class DirectoryEntrySearcher
    {
        #region constructor
        //construct
        public DirectoryEntrySearcher(ActiveDirectorySettings settings)
        {
            Settings = settings;
        }
        #endregion
        #region private class members
        ActiveDirectorySettings Settings;
        #endregion
        #region event handling
        //the found entries event
        public event EventHandler<FoundDirectoryEntryEventArgs> FoundDirectoryEntriesEvent = delegate { };
        #endregion
        #region find directory entries method
        /// <summary>
        /// find directory entries by specified directory entry and search scope
        /// For example, the method finds and fires foundDirectoryEntriesEvents for the directory entry LDAP://DC=example,DC=com passing in the 
        /// search results
        /// </summary>
        /// <param name="directoryEntry"></param>
        /// <param name="scope"></param>
        public void FindDirectoryEntries(DirectoryEntry directoryEntry, SearchScope scope, bool users, int maxEntries)
        {
            // Nothing is searched and no event fires when settings are absent or searching is
            // switched off.
            if (Settings != null && Settings.Search.UseIt)
            {
                DirectorySearcher searcher = new DirectorySearcher(directoryEntry);
                searcher.SearchScope = scope;
                //set the filter to users
                if (users)
                {
                    // objectCategory=person together with objectClass=user leaves out contacts and
                    // computer accounts.
                    searcher.Filter = "(&(objectCategory=person)(objectClass=user))";
                }
                else
                {
                    // Groups are matched by the groupOfUniqueNames class, not by the Active
                    // Directory group class.
                    searcher.Filter = "(&(objectClass=groupOfUniqueNames))";
                }
                //load the configured properties
                searcher.PropertiesToLoad.Clear();
                // Cleared first so only the configured properties come back; an empty list would
                // load every attribute.
                searcher.PropertiesToLoad.AddRange(Settings.PropertyList);

                //run the search
                SearchResultCollection searchResult = null;
                try
                {
                    searchResult = searcher.FindAll();
                    // Handlers run synchronously here, before the results and the searcher are
                    // disposed below.
                    FireFoundEvent(searchResult);
                }
                finally
                {
                    if (searchResult != null)
                    {
                        searchResult.Dispose();
                    }
                    searcher.Dispose();
                }
            }
        }
        #endregion    
        #region fire event methods
        //fire the found event with the found directory entry
        void FireFoundEvent(SearchResultCollection searchResult)
        {
            // The event starts with an empty handler that outside code cannot remove, so this only
            // matters if the class itself clears it.
            if (FoundDirectoryEntriesEvent != null)
            {
                FoundDirectoryEntryEventArgs e = new FoundDirectoryEntryEventArgs();
                e.SearchResults = searchResult;
                FoundDirectoryEntriesEvent(this, e);
            }
        }
        #endregion
    }
}
