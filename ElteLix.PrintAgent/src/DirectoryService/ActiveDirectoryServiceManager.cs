/*
 * Declares a group limit constant, a static list of domain names that starts out null with a lock
 * object beside it, and a FindMode enum with Exact and Like values.
 */
using System.Collections.Generic;

namespace ElteLix.PrintAgent.DirectoryService
{
    public class ActiveDirectoryServiceManager
    {
        public const int MaxGroups = 100;

        private static object cachedDomainNamesLock = new object();
        private static List<string> cachedDomainNames = null;

        public ActiveDirectoryServiceManager()
        {
        }

        public enum FindMode
        {
            Exact = 0,
            Like = 1,
        }
    }
}
