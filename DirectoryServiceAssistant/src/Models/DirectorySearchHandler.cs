namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using ElteLix.Library;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// DirectorySearchHandler handles directory search.
    /// </summary>
    public sealed class DirectorySearchHandler : IDisposable
    {
        /// <summary>
        /// Static, so shared by every handler: it maps a path to its tree node so that a path
        /// returned by any search reuses one node. It is only touched on the UI thread in
        /// UpdateTreeView.
        /// </summary>
        private static Dictionary<string, TreeNode> existingTreeNodes = new Dictionary<string, TreeNode>();
        /// <summary>
        /// Only ever set to true, so after CancelSearch this handler drops all further tree
        /// updates.
        /// </summary>
        bool cancel = false;
        public EventHandler<SearchCompleteEventArgs> SearchComplete;

        private AdSettings adSettings; 
        private string Name;
        /// <summary>
        /// 0 means idle and 1 means running. It is swapped with Interlocked so that at most one
        /// background search runs per handler.
        /// </summary>
        private int searchInProgress;
        private DirectoryPagedSearcher Searcher;
        private TreeView TreeView;
        private TreeNode SubRoot;
        private PathNode RootNode;

        /// <summary>
        /// Top-level search: a "connecting..." node is added immediately. Invoke blocks until the
        /// UI thread has added it.
        /// </summary>
        public DirectorySearchHandler(AdSettings adSettings, string ldapPath, TreeView treeView, bool useUserFilter = true, bool fullSearch = true)
        {
            this.adSettings = adSettings;
            this.Name = ldapPath;
            this.TreeView = treeView;
            this.SubRoot = new TreeNode("connecting " + ldapPath + "...");
            this.SubRoot.SelectedImageIndex = 4;
            this.SubRoot.ImageIndex = 4;
            CreateRootTreeNode();

            Searcher = new DirectoryPagedSearcher(adSettings, ldapPath, useUserFilter, fullSearch);
        }

        /// <summary>
        /// Initializes a new instance of the DirectorySearchHandler class for a Drill down capability.
        /// </summary>
        /// <param name="adSettings">The directory settings to search with.</param>
        /// <param name="subRootNode">The tree node for the nested search.</param>
        /// <param name="treeView">The tree node reference</param>
        /// <param name="useUserFilter">Whether the search is limited by the user filter.</param>
        /// <param name="fullSearch">Search that navigates all the Organizational Units.</param>
        public DirectorySearchHandler(AdSettings adSettings, TreeNode subRootNode, TreeView treeView, bool useUserFilter = true, bool fullSearch = true)
        {
            this.adSettings = adSettings;
            this.SubRoot = subRootNode;
            this.RootNode = this.SubRoot.Tag as PathNode;
            this.Name = this.SubRoot.Text;
            this.TreeView = treeView;
            Searcher = new DirectoryPagedSearcher(adSettings, RootNode, useUserFilter, fullSearch);
        }

        /// <summary>
        /// Create the root tree node UI.
        /// </summary>
        private void CreateRootTreeNode()
        {
            this.TreeView.Invoke(new Action(() =>
            {
                this.TreeView.Nodes.Add(this.SubRoot);
                // The placeholder child makes the node show an expand marker before its children
                // are loaded.
                this.SubRoot.Nodes.Add(BrowserControl.PlaceHolderNode, BrowserControl.PlaceHolderNode);                 
            }));
        }

        /// <summary>
        /// Set the root tree node as failed.
        /// </summary>
        public void SetRootTreeNodeFailed(string error = "")
        {
            try
            {
                // Invoke can throw once the view is gone; that is caught and logged. The node's
                // children are cleared and the reason goes into the tooltip.
                this.TreeView.Invoke(new Action(() =>
                {
                    this.SubRoot.Text = Name;
                    this.SubRoot.SelectedImageIndex = 10;
                    this.SubRoot.ImageIndex = 10;
                    this.SubRoot.Nodes.Clear();
                    this.SubRoot.ToolTipText = string.Format("Could not connect to server '{0}'. {1}", Name, error);
                    this.TreeView.Refresh();
                }));
            }
            catch(Exception ex)
            {
                Log.ReportError("[DirectorySearchHandler] Could not display error - {0}", ex.Message);
            }
        }

        /// <summary>
        /// Cancel the search.
        /// </summary>
        public void CancelSearch()
        {
            cancel = true;
        }

        /// <summary>
        /// Gets a value indicating whether the search is running.
        /// </summary>
        public bool IsSearching { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the search filter or not
        /// </summary>
        public bool UseUserFilter
        {
            get
            {
                return Searcher.UseUserFilter;
            }

            set
            {
                Searcher.UseUserFilter = value;
            }
        }

        public bool FullSearch
        {
            get
            {
                return Searcher.FullSearch;
            }

            set
            {
                Searcher.FullSearch = value;
            }
        }

        public void ClearAll()
        {
            // This clears the map shared by all handlers, not just this one.
            existingTreeNodes.Clear();
        }

        /// <summary>
        /// Remove this treenode.
        /// </summary>
        public void RemoveTreeNode()
        {
            if (this.SubRoot != null && this.TreeView != null)
            {
                // BeginInvoke, so the caller does not wait for the UI thread.
                this.TreeView.BeginInvoke(new Action(() =>
                {
                    this.TreeView.Nodes.Remove(this.SubRoot);
                }));
            }
        }

        /// <summary>
        /// Begin the search from the given root.
        /// </summary>
        public void SearchSingleLevel()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
                {
                    // A call made while another search runs returns at once; it is not queued.
                    if (System.Threading.Interlocked.CompareExchange(ref searchInProgress, 1, 0) != 0) { return; }

                    try
                    {
                        this.IsSearching = true;
                        string responseError;
                        if (!Searcher.Connect(out responseError))
                        {
                            Log.ReportError("[DirectorySearchHandler.StartSearchingMore] Not connected");
                        }
                        else
                        {
                            // Do next level and all level using the same search filter.
                            this.Searcher.FullSearch = false;
                            // Only the second, unfiltered result reaches the tree. Both flags stay
                            // changed for later searches through this handler.
                            this.Searcher.UseUserFilter = true;
                            PathNode response = Searcher.Search();
                            this.Searcher.UseUserFilter = false;
                            response = Searcher.Search();
                            this.UpdateTreeView(response);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ReportError("[DirectorySearchHandler.StartSearchingMore] Exception caught - {0}", ex.Message);
                        Log.ReportException(ex);
                    }
                    finally
                    {
                        this.IsSearching = false;
                        System.Threading.Interlocked.Exchange(ref searchInProgress, 0);
                    }
                });
        }

        public void StartSearchingMore()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                if (System.Threading.Interlocked.CompareExchange(ref searchInProgress, 1, 0) != 0) { return; }

                try
                {
                    this.IsSearching = true;
                    string responseError;
                    if (!Searcher.Connect(out responseError))
                    {
                        // A failed connection is shown on the root node, with the error in its
                        // tooltip.
                        this.SetRootTreeNodeFailed(responseError);
                    }
                    else
                    {
                        // state on sub tree being searched
                        this.TreeView.Invoke(new Action(() =>
                        {
                            // Invoke is synchronous, so the "searching" text shows before the
                            // search starts.
                            this.SubRoot.Text = "searching " + Name + "...";
                        }));

                        // The first pass uses the handler's current filter and depth, and its
                        // result is what gets displayed.
                        PathNode response = Searcher.Search();
                        // then run a next level search without the user filter
                        this.Searcher.UseUserFilter = false;
                        this.Searcher.FullSearch = false;
                        Searcher.Search();
                        this.UpdateTreeView(response);
                        
                        // signal complete
                        if (this.SearchComplete != null)
                        {
                            // Raised on a pool thread, so handlers must marshal to the UI thread
                            // themselves.
                            this.SearchComplete(this, new SearchCompleteEventArgs { RootNode = this.SubRoot });
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.SetRootTreeNodeFailed(ex.Message);
                    Log.ReportError("[DirectorySearchHandler.StartSearchingMore] Exception caught - {0}", ex.Message);
                    Log.ReportException(ex);
                }
                finally
                {
                    this.IsSearching = false;
                    // Runs even after an exception, so a failed search does not block later ones.
                    System.Threading.Interlocked.Exchange(ref searchInProgress, 0);
                }
            });
        }

        /// <summary>
        /// Navigate and read the full record from the Domain Controller searcher
        /// </summary>
        /// <param name="pathNode">The node to be searched for</param>
        /// <returns>A PathNode with all the properties of the record being searched</returns>
        /// <remarks>This function is synchronous, and will happen on the basis of one search at the time.</remarks>
        public PathNode ReadFullRecord(PathNode pathNode)
        {
            // we need to adjust the cursor to indicate an ongoing search.
            try
            {
                this.IsSearching = true;
                string responseError;
                // Runs on the caller's thread. Returns null when it cannot connect or when any
                // exception occurs, which is logged.
                if (!this.Searcher.Connect(out responseError))
                {
                    return null;
                }

                return this.Searcher.ReadFullRecord(pathNode);
            }
            catch (Exception ex)
            {
                Log.ReportError("[ReadFullRecord.ReadFullRecord] Exception caught - {0}", ex.Message);
                Log.ReportException(ex); 
                return null;
            }
            finally
            {
                this.IsSearching = false;
            }
        }

        public void Dispose()
        {
            // Only the searcher is released; the tree nodes and the shared map entries remain.
            this.Searcher.Dispose();
        }

        private void UpdateTreeView(PathNode pathNode)
        {
            try
            {
                // Cancellation is checked here and again in UpdateTreeNodeFrom, so a queued update
                // that runs after cancelling does nothing.
                if (cancel) { return; }
                // A call from a pool thread re-posts itself to the UI thread and returns, so the
                // tree and the shared map change only on the UI thread.
                if (this.TreeView.InvokeRequired)
                {
                    this.TreeView.BeginInvoke(new Action(() =>
                    {
                        UpdateTreeView(pathNode);
                    }));
                    return;
                }

                // we will store created nodes so we can check if we already have a node with the same path.
                if (!(SubRoot.Tag is PathNode))
                {
                    // A root without a PathNode tag has not been filled yet, so it is registered
                    // under the returned path. That lets the check below pass for a top-level
                    // search.
                    existingTreeNodes[pathNode.Path] = SubRoot;
                }

                // A drill-down node must already be in the map from an earlier search; otherwise
                // the result is logged and dropped.
                if (existingTreeNodes.ContainsKey(pathNode.Path)) // when searching for a subtree this will be true
                {
                    UpdateTreeNodeFrom(this.SubRoot, pathNode);
                }
                else
                {
                    Log.ReportError("[DirectorySearchHandler.UpdateTreeView] Subroot returned is different from last search - {0}", pathNode.Path);
                }

                this.TreeView.Refresh();
            }
            catch (Exception ex)
            {
                Log.ReportError("[DirectorySearchHandler.UpdateTreeView] Exception thrown while updating treeview. {0}", ex.Message);
            }
        }

        private void UpdateTreeNodeFrom(TreeNode treeNode, PathNode pathNode)
        {
            if (cancel) { return; }
            // The newest PathNode replaces the tag, so a later drill-down searches from it.
            treeNode.Tag = pathNode;
            if (treeNode.Text != pathNode.Name)
            {
                treeNode.Text = pathNode.Name;
            }

            // The image index is the PathNodeType's numeric value, so the enum order must match
            // the image list.
            treeNode.ImageIndex = (int)pathNode.NodeType;
            treeNode.SelectedImageIndex = (int)pathNode.NodeType;
            foreach (PathNode child in pathNode.Nodes)
            {
                var childTreeNode = CreateTreeNodeFrom(child);
                // A path already in the map gives null, so it is not added twice, but its node is
                // still refreshed recursively.
                if (childTreeNode != null)
                {
                    treeNode.Nodes.Add(childTreeNode);
                    // The placeholder lets the child show an expand marker before it is searched.
                    childTreeNode.Nodes.Add(BrowserControl.PlaceHolderNode, BrowserControl.PlaceHolderNode); ;
                }
            }
        }

        /// <summary>
        /// Returns a new node only for a path not seen before. A known path is updated in place and
        /// gives null.
        /// </summary>
        private TreeNode CreateTreeNodeFrom(PathNode pathNode)
        {
            TreeNode retval = null;
            // add it if it doesn't exist
            if (!existingTreeNodes.ContainsKey(pathNode.Path))
            {
                retval = new TreeNode();
                existingTreeNodes[pathNode.Path] = retval;
            }

            UpdateTreeNodeFrom(existingTreeNodes[pathNode.Path], pathNode);
            return retval;
        }
    }
}
