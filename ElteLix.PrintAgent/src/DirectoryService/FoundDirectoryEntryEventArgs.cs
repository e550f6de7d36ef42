/*
 * Event data for directory search results, holding either a whole SearchResultCollection or a
 * single SearchResult as settable properties. DirectoryEntrySearcher sets only SearchResults and
 * disposes that collection after handlers return, so handlers must not keep it.
 */
using System;
using System.DirectoryServices;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.DirectoryService
{
    public class FoundDirectoryEntryEventArgs : EventArgs
    {
        #region private class members
        SearchResultCollection _searchResults;
        SearchResult _searchResult;
        #endregion
        #region constructor
        public FoundDirectoryEntryEventArgs()
        {
        }
        #endregion
        #region properties
        public SearchResultCollection SearchResults { get { return _searchResults; } set { _searchResults = value; } }
        public SearchResult SearchResult { get { return _searchResult; } set { _searchResult = value; } }
        #endregion
    }
}
