/*
 * Runs directory searches over the user principals of one domain PrincipalContext. SearchUsers
 * builds a UserPrincipal query bound to that context. SearchDirectory wraps it in a
 * PrincipalSearcher, takes the underlying DirectorySearcher, replaces its load list with the
 * configured property list, and passes the searcher to a delegate supplied by the caller,
 * returning whatever the delegate returns. The principal and both searchers are disposed as soon
 * as the delegate returns, so the delegate must finish reading results before it returns.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.DirectoryService
{
    public sealed partial class ActiveDirectoryService : IDisposable
    {
        #region private class members
        private PrincipalContext principalContext;

        /// <summary>
        /// Maps each FindMode to the function that escapes a search value for that mode.
        /// </summary>
        private static readonly Dictionary<FindMode, Func<string, string>> FindModeEscapeValues = new Dictionary<FindMode, Func<string, string>>
        {
            { FindMode.Exact, new Func<string, string>(EscapeValue) },
            { FindMode.Like, new Func<string, string>(EscapeValueLike) }
        };
        #endregion
        #region constructor
        public ActiveDirectoryService(string domainName, string container)
        {
            principalContext = new PrincipalContext(ContextType.Domain, domainName, container);
        }
        #endregion
        #region search support
        //runs the search on the directory searcher underlying the principal, loading the configured properties
        private static TResult SearchDirectory<TResult>(Principal principal, Func<DirectorySearcher, TResult> search)
        {
            using (PrincipalSearcher principalSearcher = new PrincipalSearcher(principal))
            {
                using (DirectorySearcher searcher = (DirectorySearcher)principalSearcher.GetUnderlyingSearcher())
                {
                    // The list is cleared first so that only the configured properties are loaded,
                    // not whatever the principal searcher had already added.
                    searcher.PropertiesToLoad.Clear();
                    searcher.PropertiesToLoad.AddRange(ActiveDirectorySettingsManager.Settings.PropertyList);
                    return search(searcher);
                }
            }
        }

        //runs the search over the users of the connected context
        private TResult SearchUsers<TResult>(Func<DirectorySearcher, TResult> search)
        {
            // The blank UserPrincipal serves as the query-by-example template, so the search is
            // limited to user objects in the context.
            using (UserPrincipal userPrincipal = new UserPrincipal(principalContext))
            {
                return SearchDirectory(userPrincipal, search);
            }
        }
        #endregion

        public enum FindMode
        {
            Exact = 0,
            Like = 1,
        }
    }
}
