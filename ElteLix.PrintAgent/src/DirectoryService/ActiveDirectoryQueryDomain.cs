/*
 * Keeps the state for one domain lookup: the domain name, the id of the user being queried, and a
 * ManualResetEvent that the caller passes in and keeps.
 */
using System.Threading;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.DirectoryService
{
    public partial class ActiveDirectoryQueryDomain
    {
        #region private class members
        private string userId;
        private ManualResetEvent doneEvent;
        #endregion
        #region constructor
        public ActiveDirectoryQueryDomain(string domainName, string userId, ManualResetEvent doneEvent)
        {
            Domain = domainName;
            this.userId = userId;
            this.doneEvent = doneEvent;
        }
        #endregion
    }
}
