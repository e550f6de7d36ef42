/*
 * Builds an in-memory tree of PathNode objects from an LDAP directory. A constructor takes either
 * a path or an existing root node, and Connect binds the root DirectoryEntry, with credentials
 * from AdSettings when it reports authentication, and records it by DN. Search then configures a
 * DirectorySearcher, runs the query and turns up to MaxSearchResults results into nodes. These are
 * keyed by DN in allNodes, with missing ancestors created from the DN and linked through each
 * parent's Nodes list. ReadFullRecord queries one DN again to load all of its attributes, and
 * Dispose releases the results, the searcher and the bound entry; Connect must run before Search
 * or ReadFullRecord, since both use root.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ElteLix.Library;
using ElteLix.PrintAgent.DirectoryService;
using DirectoryService = ElteLix.PrintAgent.DirectoryService;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    // To minimize memory footprint, terminate with DirectoryPagedSearcher.Dispose.
    // This class encapsulates all directory search operations, especially SearchResult instances.
    internal sealed class DirectoryPagedSearcher : IDisposable
    {
        /// <summary>
        /// Attribute names dropped from the list in ReadFullRecord, matched case-insensitively, so
        /// they are never loaded into the full-record node.
        /// </summary>
        private static readonly List<string> PropertyBlackList = new List<string>
        {
            "nTSecurityDescriptor"
        };

        /// <summary>
        /// Attributes loaded for every search result and for the node made in Connect, enough to
        /// classify entries and build the DN tree without fetching full records.
        /// </summary>
        private static readonly List<string> PropertyBaseList = new List<string>
        {
            "objectClass",
            "objectCategory",
            "distinguishedName",
            "name",
            "objectGUID"
        }; 

        /// <summary>
        /// Every node seen so far, keyed by DN, including parents created from result DNs.
        /// AddDirectoryEntry uses it to skip duplicates and to find a node's parent. It is never
        /// cleared, so results from repeated searches accumulate.
        /// </summary>
        private readonly Dictionary<DirectoryService.DN, PathNode> allNodes =
            new Dictionary<DirectoryService.DN, PathNode>();

        private PathNode rootNode;
        private AdSettings adSettings;
        private DirectoryEntry root;

        private string ldapPath;
        private String ldapPathBase;
        private DirectorySearcher searcher;
        private SearchResultCollection searchResults;

        /// <summary>
        /// Cursor into searchResults; its entries remain usable only while searchResults is
        /// undisposed.
        /// </summary>
        private System.Collections.IEnumerator searchResultEnumerator;

        /// <summary>
        /// Starts without a root node; ConfigureSearcher or ReadFullRecord creates one from the
        /// bound entry. Nothing touches the directory until Connect.
        /// </summary>
        public DirectoryPagedSearcher(AdSettings adSettings, string ldapPath,
                                        bool useUserFilter = true, bool fullSearch = true)
        {
            this.adSettings = adSettings;
            this.ldapPath = ldapPath;
            ldapPathBase = PathNode.ExtractBaseLdapPath(ldapPath);
            UseUserFilter = useUserFilter;
            FullSearch = fullSearch;
        }

        /// <summary>
        /// Registers the caller's node as root at once, so results found under it are linked into
        /// that existing tree.
        /// </summary>
        public DirectoryPagedSearcher(AdSettings adSettings, PathNode rootNode, 
                                        bool useUserFilter = true, bool fullSearch = true)
        {
            this.adSettings = adSettings;
            this.rootNode = rootNode;
            allNodes[rootNode.Dn] = rootNode;
            ldapPath = rootNode.Path;
            ldapPathBase = PathNode.ExtractBaseLdapPath(ldapPath);
            UseUserFilter = useUserFilter;
            FullSearch = fullSearch;
        }

        /// <summary>
        /// Returns true at once if a searcher already exists, which is the case after a Search;
        /// otherwise it binds root. A false return with an empty error means the entry bound but
        /// exposed no properties; exceptions are logged and their message is returned in error.
        /// </summary>
        public bool Connect(out string error)
        {
            try
            {
                error = "";

                if (searcher != null)
                {
                    return true;
                }

                Log.ReportInfo("[DirectoryPagedSearcher.Connect] Connecting to {0}...", ldapPath);

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                // Credentials come from AdSettings whenever UseAuthentication is true, which it
                // always is after PrepareForEdit.
                if (adSettings.UseAuthentication)
                {
                    root = new System.DirectoryServices.DirectoryEntry(ldapPath,
                                                                        adSettings.Username,
                                                                        adSettings.Password,
                                                                        adSettings.AuthenticationType);
                }
                else
                {
                    root = new System.DirectoryServices.DirectoryEntry(ldapPath);
                }

                // Reading Properties forces the DirectoryEntry to bind, so an unreachable server
                // or rejected credentials surface here as an exception, which the catch below
                // reports.
                if (root.Properties.Count == 0)
                {
                    return false;
                }

                // Registers the bound entry under its DN with the base attributes, but does not
                // set rootNode.
                AddRootDirectoryEntry(root, false, false);

                sw.Stop();
                Log.ReportInfo("[DirectoryPagedSearcher] Connected to {0} in {1}", ldapPath, sw.Elapsed);
                return true;
            }
            catch (Exception ex)
            {
                Log.ReportError("[DirectoryPagedSearcher] Failed to connect to {0} - {1}", ldapPath, ex.Message);
                error = ex.Message;
                return false;
            }
        }

        private void CreateRootNode()
        {
            // Uses indexer assignment, so it replaces any node Connect stored for the same DN with
            // this one, which loads distinguishedName only.
            rootNode = new PathNode(root, root.Path, new List<string> { "distinguishedName" }, adSettings, false, false, true, false);
            allNodes[rootNode.Dn] = rootNode;
        }

        /// <summary>
        /// Builds a new searcher on each call from the current UseUserFilter and FullSearch values,
        /// so changing those properties affects the next Search.
        /// </summary>
        private void ConfigureSearcher()
        {
            searcher = new DirectorySearcher(root);
            // With UseUserFilter off the filter is an empty string, and the user filter from
            // AdSettings is not applied.
            searcher.Filter = (UseUserFilter ? adSettings.UserFilterString : "");
            searcher.SearchScope = (FullSearch ? System.DirectoryServices.SearchScope.Subtree : System.DirectoryServices.SearchScope.OneLevel);
            searcher.Sort = new SortOption("cn", SortDirection.Ascending);
            // Results come sorted by cn. The client waits up to one minute, the server limits are
            // 30 s per search and 15 s per page, and each page asks for 1000 entries, matching the
            // cap applied in Search.
            searcher.ClientTimeout = new TimeSpan(0, 1, 0);
            searcher.ServerTimeLimit = new TimeSpan(0, 0, 30);
            searcher.ServerPageTimeLimit = new TimeSpan(0, 0, 15);
            searcher.PageSize = adSettings.MaxSearchResults;
            searcher.PropertiesToLoad.Clear();
            // Only the base attributes are requested, which keeps each SearchResult small.
            searcher.PropertiesToLoad.AddRange(PropertyBaseList.ToArray());

            if (rootNode == null)
            {
                CreateRootNode();
            }
        }

        /// <summary>
        /// Runs the query, turns up to MaxSearchResults entries into nodes and returns the root
        /// node of the tree.
        /// </summary>
        public PathNode Search()
        {
            // Clearing the enumerator here means the null check below always passes, so every call
            // disposes the previous results and runs FindAll again from the start; entries already
            // in allNodes are skipped along the way.
            searchResultEnumerator = null;

            ConfigureSearcher();

            Log.ReportInfo("[DirectoryPagedSearcher.Search] Searching {0}...", ldapPath);

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            if (searchResultEnumerator == null)
            {
                // The previous search's results hold unmanaged memory until disposed.
                if (searchResults != null)
                {
                    searchResults.Dispose();
                }
                searchResults = searcher.FindAll();
                searchResultEnumerator = searchResults.GetEnumerator();
            }

            sw.Stop();

            Log.ReportInfo("[DirectoryPagedSearcher.Search] Search {0} returned entries in {1}", ldapPath, sw.Elapsed);
            sw.Reset();
            sw.Start();

            // Stops at MaxSearchResults even if the enumerator has more. With the user filter on,
            // every result is recorded both as a user and as containing one.
            for (int i = 0; (i < adSettings.MaxSearchResults) && searchResultEnumerator.MoveNext(); i++)
            {
                System.DirectoryServices.SearchResult searchResult = searchResultEnumerator.Current as System.DirectoryServices.SearchResult;
                AddDirectoryEntry(searchResult, UseUserFilter, UseUserFilter);
            }

            sw.Stop();

            Log.ReportInfo("[DirectoryPagedSearcher.Search] Search {0} enum items in {1}", ldapPath, sw.Elapsed);

            return rootNode;
        }

        /// <summary>
        /// Returns null when no node is a user, because FirstOrDefault then gives a default pair
        /// whose Value is null.
        /// </summary>
        public PathNode FindFirstUser()
        {
            var result = allNodes.FirstOrDefault(node => node.Value.IsUser);

            return result.Value;
        }

        /// <summary>
        /// Looks the node's DN up again below root to learn which attributes it actually has, then
        /// builds a separate node that loads all of them except the blacklisted ones. The result is
        /// not added to allNodes; null means not found or an error, which has already been logged.
        /// </summary>
        public PathNode ReadFullRecord(PathNode pathNode)
        {
            try
            {
                Log.ReportInfo("[DirectoryPagedSearcher.ReadFullRecord] Reading record for '{0}'", pathNode.Dn);

                if (rootNode == null)
                {
                    CreateRootNode();
                }

                using (DirectorySearcher searcher = new DirectorySearcher(root))
                {
                    // Escaping keeps characters such as parentheses in a DN from being read as
                    // filter syntax.
                    searcher.Filter = String.Format("(distinguishedName={0})", EscapeLdapFilterValue(Convert.ToString(pathNode.Dn)));
                    searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    searcher.ClientTimeout = new TimeSpan(0, 1, 0);
                    searcher.ServerTimeLimit = new TimeSpan(0, 0, 30);
                    searcher.ServerPageTimeLimit = new TimeSpan(0, 0, 15);
                    searcher.PageSize = 1;
                    // Only attribute names come back, which is enough to choose what to load.
                    searcher.PropertyNamesOnly = true;

                    SearchResult searchResult = searcher.FindOne();

                    if (searchResult == null || searchResult.Properties == null || searchResult.Properties.PropertyNames == null)
                    {
                        Log.ReportWarning("[DirectoryPagedSearcher.ReadFullRecord] Could not find record '{0}' properties", pathNode.Dn);
                        return null;
                    }

                    List<string> properties = searchResult.Properties.PropertyNames.OfType<string>()
                                                           .Where(p => !PropertyBlackList.Contains(p,
                                                               StringComparer.InvariantCultureIgnoreCase)).ToList();

                    using (DirectoryEntry entry = searchResult.GetDirectoryEntry())
                    {
                        // The entry is disposed as soon as the PathNode constructor returns and
                        // the using block ends.
                        return new PathNode(entry, pathNode.Path, properties, adSettings, pathNode.IsUser, pathNode.ContainsUser, false, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ReportError("[DirectoryPagedSearcher.ReadFullRecord] Could not retrieve DirectoryEntry for '{0}' - {1}", pathNode.Dn, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Replaces each backslash, asterisk, parenthesis and NUL with a backslash and its
        /// two-digit hex code; other characters pass through unchanged. For example, a(b* becomes
        /// a\28b\2a. Null becomes an empty string.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }

            System.Text.StringBuilder escaped = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Builds the node with the base attributes and ignores a DN that is already present, so
        /// the first node stored for it is kept.
        /// </summary>
        private void AddRootDirectoryEntry(DirectoryEntry entry, bool isUser, bool containsUser)
        {
            PathNode pathNode = new PathNode(entry, entry.Path,
                                               PropertyBaseList, 
                                               adSettings, isUser, containsUser, true, false);
            
            if (allNodes.ContainsKey(pathNode.Dn))
            {
                // This DN is already in the list.
                return;
            }
            
            allNodes.Add(pathNode.Dn, pathNode);
        }

        /// <summary>
        /// Adds one search result and links it under its parent, creating any missing ancestors
        /// from the DN alone. For example, with only DC=d known, the result CN=u,OU=x,DC=d first
        /// creates OU=x,DC=d under DC=d and then joins its Nodes list.
        /// </summary>
        private void AddDirectoryEntry(SearchResult entry, bool isUser, bool containsUser)
        {
            PathNode pathNode = new PathNode(entry, adSettings, isUser, containsUser, false);
            if (allNodes.ContainsKey(pathNode.Dn))
            {
                // This DN is already in the list.
                return;
            }
            allNodes.Add(pathNode.Dn, pathNode);

            // A parent DN with no RDNs means the top of the DN has been reached, so the node is
            // not linked under anything.
            if (pathNode.ParentDn.RDNs.Length > 0)
            {
                if (!allNodes.ContainsKey(pathNode.ParentDn))
                {
                    // Created ancestors are never users, but they are marked as containing one
                    // when the child is or contains a user.
                    AddDirectoryEntry(pathNode.ParentDn, false, isUser || containsUser);
                }
                if (!allNodes[pathNode.ParentDn].Nodes.Contains(pathNode))
                {
                    allNodes[pathNode.ParentDn].Nodes.Add(pathNode);

                    // Ancestors are flagged only under the user filter, because then every result
                    // counts as a user.
                    if (UseUserFilter)
                    {
                        SetParentNodesContainUser(pathNode.ParentDn);
                    }
                }
            }
        }

        private void AddDirectoryEntry(DirectoryService.DN entry, bool isUser, bool containsUser)
        {
            if (allNodes.ContainsKey(entry))
            {
                // This DN is already in the list.
                return;
            }

            string path = String.Format("{0}/{1}", ldapPath, entry);
            PathNode pathNode = new PathNode(entry, path, adSettings, isUser, containsUser);
            // Stored before recursing, so the early return above ends any repeat visit of the same
            // DN.
            allNodes[entry] = pathNode;

            if (pathNode.ParentDn.RDNs.Length > 0)
            {
                if (!allNodes.ContainsKey(pathNode.ParentDn))
                {
                    AddDirectoryEntry(pathNode.ParentDn, false, isUser || containsUser);
                }
                if (allNodes.ContainsKey(pathNode.ParentDn))
                {
                    allNodes[pathNode.ParentDn].Nodes.Add(pathNode);

                    if (UseUserFilter)
                    {
                        SetParentNodesContainUser(pathNode.ParentDn);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain setting ContainsUser. It stops at a DN not in allNodes or at
        /// an ancestor already marked, so each newly marked node adds at most one step.
        /// </summary>
        private void SetParentNodesContainUser(DirectoryService.DN parentDn)
        {
            if (!allNodes.ContainsKey(parentDn))
            {
                return;
            }
            if (!allNodes[parentDn].ContainsUser)
            {
                allNodes[parentDn].ContainsUser = true;
                SetParentNodesContainUser(allNodes[parentDn].ParentDn);
            }
        }

        /// <summary>
        /// Releases the results, the searcher and the bound root entry. Each is null-checked, so
        /// Dispose may be called before Connect or Search. The node dictionary is kept.
        /// </summary>
        public void Dispose()
        {
            if (searchResults != null)
            {
                searchResults.Dispose();
            }
            if (searcher != null)
            {
                searcher.Dispose();
            }
            if (root != null)
            {
                root.Dispose();
            }
        }

        /// <summary>
        /// Read by ConfigureSearcher and by the linking code, so set it before calling Search.
        /// </summary>
        public bool UseUserFilter { get; set; }

        public bool FullSearch { get; set; }
    }
}
