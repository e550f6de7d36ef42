/*
 * Reports whether the local node runs the failover cluster service, and lists network names from
 * the cluster's resource groups through WMI. IsClusterServer asks the native cluster API once and
 * caches the answer for the life of the process; a missing DLL or export counts as not clustered.
 * Both name properties first build one resource list per resource group, then take the Name
 * private property of each network-name resource. The spooler variant keeps only groups that
 * contain a print spooler resource. Every read of either name property runs its WMI queries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// The failover cluster this server belongs to: whether the cluster service runs here, and the
    /// network names of its resource groups (through the MSCluster WMI provider).
    /// </summary>
    public class ClusterInformation
    {
        private const uint ClusterStateRunning = 0x13;
        private const string ClusterScope = @"\\.\root\MSCluster";

        [DllImport("clusapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetNodeClusterState(string nodeName, out uint clusterState);

        /// <summary>
        /// Lazy runs the native query at most once, so later reads return the first answer even if
        /// the cluster service starts or stops afterwards.
        /// </summary>
        private static readonly Lazy<bool> isClusterServer = new Lazy<bool>(() =>
        {
            try
            {
                uint state;
                // A zero return means the call succeeded, and only then is the reported state
                // compared with the running value.
                return GetNodeClusterState(null, out state) == 0 && state == ClusterStateRunning;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        });

        /// <summary> True when the cluster service is running on this node. </summary>
        public static bool IsClusterServer
        {
            get { return isClusterServer.Value; }
        }

        /// <summary> The network names of every resource group. </summary>
        public IEnumerable<string> ClusterNetworkNames
        {
            // Groups without a network-name resource add nothing, so an empty cluster yields an
            // empty list, not null.
            get { return ListGroupResources().SelectMany(GetNetworkNames).ToList(); }
        }

        /// <summary> The network names of the resource groups that hold a print spooler. </summary>
        public IEnumerable<string> ClusterNetworkNamesWithSpooler
        {
            get
            {
                // A group is kept when any of its resources has the spooler type name, compared
                // ignoring case.
                return ListGroupResources()
                    .Where(group => group.Any(resource => string.Equals((string)resource["Type"], SR.ClusterResTypePrintSpooler, StringComparison.OrdinalIgnoreCase)))
                    .SelectMany(GetNetworkNames)
                    .ToList();
            }
        }

        private static IEnumerable<string> GetNetworkNames(IList<ManagementObject> groupResources)
        {
            // The name sits in the nested PrivateProperties object, and null or empty names are
            // dropped.
            return groupResources
                .Where(resource => string.Equals((string)resource["Type"], SR.ClusterResTypeNetworkName, StringComparison.OrdinalIgnoreCase))
                .Select(resource => (string)((ManagementBaseObject)resource["PrivateProperties"])["Name"])
                .Where(name => !string.IsNullOrEmpty(name));
        }

        private static IList<IList<ManagementObject>> ListGroupResources()
        {
            var groups = new List<IList<ManagementObject>>();
            var scope = new ManagementScope(ClusterScope);
            // One query lists the group names, then one ASSOCIATORS query runs per group to fetch
            // its resources.
            using (var groupSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name FROM MSCluster_ResourceGroup")))
            {
                foreach (ManagementObject group in groupSearcher.Get())
                {
                    var query = string.Format("ASSOCIATORS OF {{MSCluster_ResourceGroup.Name='{0}'}} WHERE AssocClass = MSCluster_ResourceGroupToResource",
                        ((string)group["Name"]).Replace("'", "\\'"));
                    using (var resourceSearcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
                    {
                        // ToList copies the results before the searcher is disposed.
                        groups.Add(resourceSearcher.Get().Cast<ManagementObject>().ToList());
                    }
                }
            }
            return groups;
        }
    }
}
