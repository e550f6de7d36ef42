/*
 * Walks the domains of the given forests, collecting each distinct domain name once and raising
 * events along the way. FindDomains goes forest by forest, pumps the Windows Forms message loop
 * before each domain, checks a CancelSearch flag shared with the caller, and passes each domain to
 * AddSearchDomain. AddSearchDomain drops name duplicates and raises FoundDomainEvent for new
 * domains. An exception while handling a domain is reported through FoundDomainErrorEvent, and the
 * walk continues. The found list lives in a field, so repeated calls on one instance add to the
 * same results.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Linq;
using System.Windows.Forms;

namespace ElteLix.PrintAgent.DirectoryService
{
    /// <summary>
    /// Cancellation flag shared by reference between a caller and a running search; the caller sets
    /// Cancel to true and the searcher polls it.
    /// </summary>
    public class CancelSearch
    {
        public bool Cancel = false;
    }
    #region event arguments
    public class FoundDomainConnectingEventArgs : EventArgs
    {
        private string _foundDomain;
        public FoundDomainConnectingEventArgs()
        {
        }

        public string FoundDomain { get { return _foundDomain; } set { _foundDomain = value; } }
    }
    public class FoundDomainEventArgs : EventArgs
    {
        #region private class members
        private Domain _foundDomain;
        #endregion
        #region constructor
        public FoundDomainEventArgs()
        {
        }
        #endregion
        #region properties
        public Domain FoundDomain { get { return _foundDomain; } set { _foundDomain = value; } }
        #endregion

    }
    //passes an error found
    public class FoundDomainErrorEventArgs : EventArgs
    {
        #region private class members
        private string _domainName;
        private string _error;
        /// <summary>
        /// True when the error happened after a redirect. DomainSearcher's only call passes no
        /// redirected argument, so it always reports false.
        /// </summary>
        private bool _wasRedirected;
        #endregion
        #region constructor
        public FoundDomainErrorEventArgs()
        {
        }
        #endregion
        #region properties
        public string DomainName { get { return _domainName; } set { _domainName = value; } }
        public string Error { get { return _error; } set { _error = value; } }
        //if error occurred after redirect
        public bool Redirected { get { return _wasRedirected; } set { _wasRedirected = value; } }
        #endregion
    }

    #endregion
    public class DomainSearcher
    {
        #region constructor
        //construct
        public DomainSearcher(ActiveDirectorySettings settings)
        {
            Settings = settings;
        }
        #endregion
        #region private class members
        private ActiveDirectorySettings Settings;
        /// <summary>
        /// Created on the first FindDomains call and never cleared. Domains found by earlier calls
        /// on the same instance stay in it and still count as duplicates.
        /// </summary>
        private List<Domain> _foundDomains;
        /// <summary>
        /// Replaced on every FindDomains call; passing no token turns off cancellation for that
        /// call.
        /// </summary>
        private CancelSearch _cancelSearch;
        #endregion
        #region event handling
        //the found domain connection event
        public event EventHandler<FoundDomainConnectingEventArgs> FoundDomainConnectingEvent = delegate { };
        //the found domain event
        public event EventHandler<FoundDomainEventArgs> FoundDomainEvent = delegate { };
        //the found error event
        public event EventHandler<FoundDomainErrorEventArgs> FoundDomainErrorEvent = delegate { };
        #endregion
        #region find domains method
        /// <summary>
        /// find domains by forest - 
        /// every domain of the passed forests is added once to the found list
        /// </summary>
        /// <param name="searchForests"></param>
        /// <returns></returns>
        public List<Domain> FindDomains(IEnumerable<Forest> searchForests, CancelSearch cancelSearch = null)
        {
            //store a reference to the cancelSearch
            _cancelSearch = cancelSearch;
            //if the list is null then create it and pass it to the search method
            if (_foundDomains == null)
            {
                _foundDomains = new List<Domain>();
            }
            foreach (Forest searchForest in searchForests)
            {
                foreach (Domain domain in searchForest.Domains)
                {
                    // Processes pending window messages so a calling UI thread stays responsive
                    // and can set the cancel flag mid-walk; event handlers and other UI code may
                    // run here before the check below.
                    Application.DoEvents();
                    try
                    {
                        if (_cancelSearch != null && _cancelSearch.Cancel)
                        {
                            // The method returns null on cancel rather than the partial list,
                            // though domains already added stay in the field.
                            return null;
                        }
                        AddSearchDomain(domain);
                    }
                    catch  (Exception ex)
                    {
                        // A failure on one domain, including one thrown by a FoundDomainEvent
                        // handler, is reported and the loop moves on to the next domain.
                        FireFoundDomainErrorEvent(domain.Name, ex.Message);
                    }
                }
            }
            return _foundDomains;
        }
        #endregion
        #region support for find domains
        /// <summary>
        /// Compares names with ordinal, case-sensitive string equality, so "corp.example.com" and
        /// "CORP.example.com" would both be added and both raise FoundDomainEvent.
        /// </summary>
        private void AddSearchDomain(Domain domain)
        {
            //add a filter to ignore dupes
            if (_foundDomains.FirstOrDefault(d => d.Name == domain.Name) == null)
            {
                _foundDomains.Add(domain);
                //update the caller
                FireFoundEvent(domain);
            }
        }
        #endregion
        #region fire event methods
        //fire the domain connection event
        private void FireFoundDomainConnectingEvent(string domainName)
        {
            if (FoundDomainConnectingEvent != null)
            {
                FoundDomainConnectingEventArgs e = new FoundDomainConnectingEventArgs();
                e.FoundDomain = domainName;
                FoundDomainConnectingEvent(this, e);
            }
        }

        //fire the foundDomain event with the foundDomain
        private void FireFoundEvent(Domain foundDomain)
        {
            if (FoundDomainEvent != null)
            {
                FoundDomainEventArgs e = new FoundDomainEventArgs();
                e.FoundDomain = foundDomain;
                FoundDomainEvent(this, e);
            }
        }
        //fire the foundDomainError event with the foundDomain
        private void FireFoundDomainErrorEvent(string domainName, string error, bool redirected = false)
        {
            if (FoundDomainErrorEvent != null)
            {
                FoundDomainErrorEventArgs e = new FoundDomainErrorEventArgs();
                e.DomainName = domainName;
                e.Error = error;
                e.Redirected = redirected;
                FoundDomainErrorEvent(this, e);
            }
        }
        #endregion
    }
}
