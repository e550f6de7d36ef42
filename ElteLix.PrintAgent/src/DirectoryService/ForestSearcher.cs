using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Windows.Forms;

/*
 * Used to find all forests associated to the mapped domains
 */

namespace ElteLix.PrintAgent.DirectoryService
{
    /// <summary>
    /// the found Forest event
    /// </summary>
    public class FoundForestEventArgs : EventArgs
    {
        #region private class members
        private Forest _foundForest;
        #endregion
        #region constructor
        public FoundForestEventArgs()
        {
        }
        #endregion
        #region properties
        public Forest FoundForest { get { return _foundForest; } set { _foundForest = value; } }
        #endregion

    }

    /// <summary>
    /// Resolves the forest of each mapped domain, keeping one forest per name. As in
    /// DomainSearcher, the list persists across calls on one instance.
    /// </summary>
    public class ForestSearcher
    {
        #region constructor
        //construct
        public ForestSearcher(ActiveDirectorySettings settings)
        {
            Settings = settings;
        }
        #endregion
        #region private class members
        private ActiveDirectorySettings Settings;
        private List<Forest> _foundForests;
        private CancelSearch _cancelSearch;
        #endregion
        #region event handling
        //the found Forest event
        public event EventHandler<FoundForestEventArgs> FoundForestEvent = delegate { };
        #endregion

        #region find Forests method
        public List<Forest> FindForests(CancelSearch cancelSearch = null)
        {
            //store a reference to the cancelSearch
            _cancelSearch = cancelSearch;
            // Create a new empty Forest.
            if (_foundForests == null)
            {
                _foundForests = new List<Forest>();
            }
            //first transform the mapped domains into a forestSearching string
            foreach (DomainTransform map in Settings.DomainTransforms)
            {
                // Only mappings with Change set are guarded by cancel. Unchanged mappings take the
                // branch below even after cancel.
                if (map.Change)
                {
                    Forest forest = null;
                    try
                    {
                        //only fire this when we're not cancelling
                        if (_cancelSearch == null || !_cancelSearch.Cancel)
                        {
                            // The context is built from this one mapping alone.
                            forest = Forest.GetForest(Settings.DomainContext(new DomainTransform[] { map }));
                        }

                        Application.DoEvents();
                        //add it to the list
                        if (forest != null)
                        {
                            AddSearchForest(forest);
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    //attempt at only one mapped domain - use the last added
                    try
                    {
                        AddSearchForest(Forest.GetForest(Settings.DomainContext(new DomainTransform[] { map })));
                    }
                    catch
                    {
                    }
                }
            }
            //finally return the foundlist
            return _foundForests;
        }
        #endregion    

        #region support for find Forests
        private void AddSearchForest(Forest forest)
        {
            //add a filter to ignore dupes
            if (_foundForests.FirstOrDefault(f => f.Name == forest.Name) == null)
            {
                _foundForests.Add(forest);
                //update the caller
                FireFoundEvent(forest);
            }
        }
        #endregion
        #region fire event methods
        //fire the foundForest event with the foundForest
        private void FireFoundEvent(Forest foundForest)
        {
            if (FoundForestEvent != null)
            {
                FoundForestEventArgs e = new FoundForestEventArgs();
                e.FoundForest = foundForest;
                FoundForestEvent(this, e);
            }
        }
        #endregion
    }
}
