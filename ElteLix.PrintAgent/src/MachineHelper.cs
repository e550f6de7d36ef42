using System;
using System.Linq;
using System.Net;
using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// A helper class to get information about the machine
    /// </summary>
    public static class MachineHelper
    {
        /// <summary>
        /// A helper function to set all local machine properties on an (possibly remote) machine
        /// </summary>
        /// <param name="machine">machine object where properties need to be copied on</param>
        public static void SetLocalMachineProperties(ILocalMachine machine)
        {
            new LocalMachine().CopyTo(machine);
        }

        /// <summary>
        /// Internal implementation of ILocalMachine to get properties of the machine where agent is running
        /// </summary>
        private class LocalMachine : ILocalMachine
        {
            /// <summary>
            /// Constructor implementation getting information about local machine
            /// </summary>
            public LocalMachine()
            {
                var names = new[] { Environment.MachineName, this.DnsGetHostnameNoThrow() };
                foreach (var name in names.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    try
                    {
                        Name = name;
                        var entry = Dns.GetHostEntry(name);
                        this.Hostname = entry.HostName;
                        this.IPAddress = Convert.ToString(
                            entry.AddressList.FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6));
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.ReportWarning("[LocalMachine.LocalMachine] Failed to resolve local host entry for machine {0}. Error: {1}", name, ex.Message);
                    }
                }

                this.OperatingSystem = PCInfo.OSPlatformString;
            }

            /// <summary>
            /// Return DNS host name of the local machine without throwing any exception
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
                machine.Name = this.Name;
                machine.IPAddress = this.IPAddress;
                machine.Hostname = this.Hostname;
                machine.OperatingSystem = this.OperatingSystem;
            }

            public string Name { get; set; }

            public string IPAddress { get; set; }

            public string Hostname { get; set; }

            public string OperatingSystem { get; set; }
        }
    }
}
