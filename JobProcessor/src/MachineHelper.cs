/*
 * Collects the local machine's name, DNS host name, IPv4 address and operating system string once,
 * keeps them in the shared MemCache under a fixed key, and copies them into any ILocalMachine the
 * caller passes in. SetLocalMachineProperties reads the cache first and builds a new LocalMachine
 * only when the entry is missing or has expired. The LocalMachine constructor does the DNS work.
 * CopyTo then hands the four values to the caller's object, so callers never hold the cached
 * instance.
 */
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Contracts;
using Utility = ElteLix.Library.PCInfo;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ElteLix.PrintAgent
{
    public static class MachineHelper
    {
        /// <summary>
        /// Gets the local machine details from the memory cache or resolves them locally
        /// Updates the corresponding printing machine local cache
        /// Cache should be invalidated in accordance with our config
        /// </summary>
        /// <param name="machine">printing machine</param>
        public static void SetLocalMachineProperties(ILocalMachine machine)
        {
            // The policy only matters when a new entry is added below. An entry that is already
            // cached keeps the policy it was stored with.
            var policy = LocalConfig.Current.GetPolicyFromRegistry("LocalMachine") ?? MemCache.PolicyOneDay;
            var localMachine = MemCache.Default.Get<LocalMachine>("LocalMachine:MachineInfo");
            // The cache reports a missing key and an expired entry the same way, as null. Either
            // case leads to a fresh DNS lookup.
            if (localMachine == null)
            {
                localMachine = new LocalMachine();
                MemCache.Default.Add("LocalMachine:MachineInfo", localMachine, policy);
            }
            // The caller receives copies of the four string values. Later changes to the caller's
            // object do not touch the cached instance.
            localMachine.CopyTo(machine);
        }

        private class LocalMachine : ILocalMachine
        {
            public LocalMachine()
            {
                // The machine name is tried first and the DNS host name second. Empty or null keys
                // are skipped, and the loop stops at the first key whose lookup succeeds.
                foreach (var key in new[] { Environment.MachineName, DnsGetHostnameNoThrow() })
                    if (!string.IsNullOrEmpty(key))
                        try
                        {
                            // Name is set before the lookup. If every lookup throws, Name keeps
                            // the last non-empty key tried, and Hostname and IPAddress stay null.
                            this.Name = key;
                            var entry = Dns.GetHostEntry(key);
                            this.Hostname = entry.HostName;
                            // The first IPv4 address that does not start with "127" is chosen.
                            // When no address matches, FirstOrDefault gives null and
                            // Convert.ToString turns it into an empty string, not null.
                            this.IPAddress = Convert.ToString((entry.AddressList).FirstOrDefault(ip => (ip.AddressFamily == AddressFamily.InterNetwork) && !ip.ToString().StartsWith("127")));
                            break;
                        }
                        catch (Exception e)
                        {
                            Logger.LogWarning("[LocalMachine.LocalMachine] Failed to resolve local host entry for machine {0}. Error: {1}", key, e.Message);
                        }
                // The operating system string is set whether or not any DNS lookup succeeded.
                this.OperatingSystem = Utility.OSPlatformString;
            }

            /// <summary>
            /// On a client OS with no DNS configured Dns.GetHostName() can throw
            /// "System.Net.Sockets.SocketException: No such host is known." Fall back to
            /// nothing so the caller can continue without a hostname.
            /// </summary>
            private string DnsGetHostnameNoThrow()
            {
                try
                {
                    return Dns.GetHostName();
                }
                catch
                {
                    return null;
                }
            }

            public void CopyTo(ILocalMachine machine)
            {
                // CopyTo throws on a null target and never hands back a partly filled object.
                if (machine == null)
                    throw new ArgumentNullException("machine");

                machine.Name = this.Name;
                machine.Hostname = this.Hostname;
                machine.IPAddress = this.IPAddress;
                machine.OperatingSystem = this.OperatingSystem;
            }

            #region ILocalMachine Members

            public string Name
            {
                get;
                set;
            }

            public string IPAddress
            {
                get;
                set;
            }

            public string Hostname
            {
                get;
                set;
            }

            public string OperatingSystem
            {
                get;
                set;
            }

            #endregion
        }
    }
}
