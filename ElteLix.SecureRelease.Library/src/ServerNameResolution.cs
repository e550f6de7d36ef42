/*
 * Answers whether a server name refers to this machine and caches one answer per name for the life
 * of the process. A single static instance holds a dictionary from name to a storage object.
 * IsLocal takes the dictionary lock only to find or add that entry, then asks the entry to
 * resolve. Each entry decides once, under its own lock, by checking the machine name, cluster
 * network names, the first DNS label and finally DNS addresses. After that it returns the cached
 * result without locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using ElteLix.Library;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Provides a method for determining whether a server name resolves to the local server.
    /// </summary>
    public class ServerNameResolution
    {
        private static readonly ServerNameResolution serverNameResolution = new ServerNameResolution();
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so names differing only in case
        /// get separate entries even though the checks themselves ignore case.
        /// </summary>
        private Dictionary<string, ServerNameResolutionStorage> serverNameResolutionStorage;

        private ServerNameResolution()
        {
            this.serverNameResolutionStorage = new Dictionary<string, ServerNameResolutionStorage>();
        }

        /// <summary>
        /// Checks whether the specified server name resolves to be the local server.
        /// </summary>
        /// <param name="serverName">The name of the server to test.</param>
        /// <returns>true if the server name resolves to be the local server; otherwise, false.</returns>
        public static bool IsLocal(string serverName)
        {
            ServerNameResolutionStorage serverNameResolutionStorage = null;

            // The lock covers only lookup and insertion, so a slow DNS check for one name does not
            // hold up callers asking about other names.
            lock (serverNameResolution.serverNameResolutionStorage)
            {
                if (!serverNameResolution.serverNameResolutionStorage.TryGetValue(serverName, out serverNameResolutionStorage))
                {
                    serverNameResolutionStorage = serverNameResolution.serverNameResolutionStorage[serverName] = new ServerNameResolutionStorage();
                }
            }

            return serverNameResolutionStorage.ValidateIsLocal(serverName);
        }

        private class ServerNameResolutionStorage
        {
            #region Variables ---------------------------------

            private enum State
            {
                Undefined = 0,
                Local,
                Remote
            }

            private readonly object isValidatingLock = new object();
            /// <summary>
            /// Volatile so the unlocked read in ValidateIsLocal sees a state set by another thread;
            /// Undefined means not yet decided or the last lookup failed.
            /// </summary>
            private volatile State state;

            #endregion Variables ------------------------------

            public bool ValidateIsLocal(string serverName)
            {
                // Double-checked: the outer test skips the lock once decided, and the inner test
                // stops a waiting thread from redoing work another thread just finished.
                if (this.state == State.Undefined)
                {
                    lock (this.isValidatingLock)
                    {
                        if (this.state == State.Undefined)
                        {
                            var ourServer = string.Compare(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0;

                            if (!ourServer && ClusterInformation.IsClusterServer)
                            {
                                var node = new ClusterInformation();

                                ourServer = (from name in node.ClusterNetworkNames where string.Compare(serverName, name, StringComparison.OrdinalIgnoreCase) == 0 select true).Any();
                            }

                            if (!ourServer)
                            {
                                // Compares only the text before the first dot, so "host1.domain"
                                // matches a machine named host1.
                                ourServer = string.Compare(serverName.Split('.').First(), Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0;

                                if (!ourServer)
                                {
                                    try
                                    {
                                        var serverAddresses = Dns.GetHostAddresses(serverName);

                                        var localAddresses = Dns.GetHostAddresses(Dns.GetHostName());

                                        // True when any resolved address is a loopback address or
                                        // one of this host's own addresses.
                                        ourServer = (from hostAddress in serverAddresses where IPAddress.IsLoopback(hostAddress) || localAddresses.Contains(hostAddress) select true).Any();
                                    }
                                    catch (Exception)
                                    {
                                        // Leave the state undefined so a later call retries the lookup.
                                        return false;
                                    }
                                }
                            }

                            // NOTE: ONLY THIS ASSIGNMENT CAN CHANGE THE STATE.  ONCE THIS CHANGES, LOCKING IS NEVER HELD OR NEEDED AGAIN!
                            this.state = ourServer ? State.Local : State.Remote;
                        }
                    }
                }

                return this.state == State.Local;
            }
        }
    }
}
