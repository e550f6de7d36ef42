/*
 * Tracks which networks a device prints from and when each logical printer first received a job.
 * That state is kept in a DevicePrintHistory, loaded once at construction and written back through
 * IDevicePrintHistoryLoader. For each job, ProcessJob builds a NetworkConfiguration from the live
 * adapters and the user's domain. ProcessNetworkRules then records any unseen network and printer,
 * and the result is passed to OfficeNetworkTypeConfidence, logged and saved. The loader and
 * adapter query are injected, and the parameterless constructor supplies the file-backed and
 * live-system implementations.
 */
using System;
using ElteLix.PrintAgent.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using System.Xml.XPath;

using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;

namespace ElteLix.PrintAgent.HomeDeviceDetection
{
    /// <summary>
    /// The file-backed implementation, DevicePrintHistoryLoader, catches its own exceptions and
    /// returns null when a load fails.
    /// </summary>
    public interface IDevicePrintHistoryLoader
    {
        DevicePrintHistory LoadDevicePrintHistoryFromFileNoThrow();
        void SaveDevicePrintHistoryToFileNoThrow(DevicePrintHistory devices);
    }
    /// <summary>
    /// Source of the adapters whose addresses and gateways GetNetworkConfig hashes.
    /// </summary>
    public interface INetworkAdapters
    {
        List<NetworkAdapter> GetNetworkAdapters();
    }

    public class HomeDeviceDetection
    {
        /// <summary>
        /// In-memory history; never null after construction, and changed by ProcessNetworkRules
        /// before each save.
        /// </summary>
        private DevicePrintHistory devices;
        private IDevicePrintHistoryLoader devicePrintHistoryLoader;
        private INetworkAdapters queryNetworkAdapters;
        const int MaxHeuristicScore = 300;

        #region [ public interface ]

        public HomeDeviceDetection()
                :this( new DevicePrintHistoryLoader(), new NetworkAdapters())
        {

        }

        /// <summary>
        /// Loads the saved history; when the loader returns null (no file, or a file that could not
        /// be read), a fresh history is created and saved at once. That save overwrites an
        /// unreadable file, and leaves a file in place from the first run on.
        /// </summary>
        public HomeDeviceDetection( IDevicePrintHistoryLoader devicePrintHistoryLoader, INetworkAdapters queryNetworkAdapters)
        {
            this.devicePrintHistoryLoader = devicePrintHistoryLoader;
            this.queryNetworkAdapters = queryNetworkAdapters;

            this.devices = devicePrintHistoryLoader.LoadDevicePrintHistoryFromFileNoThrow();
            if (this.devices == null) {
                this.devices = new DevicePrintHistory();
                SaveDevicePrintHistory();
            }
        }

        /// <summary>
        /// Writes the whole in-memory history; the four-argument ProcessJob calls this after every
        /// job.
        /// </summary>
        public void SaveDevicePrintHistory( )
        {
            Logger.LogVerbose("Invoking SaveDevicePrintHistory");   
            devicePrintHistoryLoader.SaveDevicePrintHistoryToFileNoThrow(this.devices);
        }

        #endregion //[ public interface ]

        #region [ XML Parsing ]

        static XNamespace pj = "http://www.evritro.com/OutputManagement/PrintJob";
        static XNamespace jc = "http://www.evritro.com/OutputManagement/JobContents";
        static XNamespace lp = "http://www.evritro.com/OutputManagement/LogicalPrinter";
        static XNamespace pi = "http://www.evritro.com/OutputManagement/PrinterInfo";
        static XNamespace ds = "http://www.evritro.com/OutputManagement/Destination";

        #endregion   //[ XML Parsing ]

        #region [ machine state interface ]

        public void ProcessJob(Job job, string jobXml, string printerXml)
        {
			Logger.LogVerbose("Processing job");
        }

        public void ProcessSystemStart()
        {
        }

        
        #endregion

        #region [ heuristics based processing ]

        #region [ heuristic lookup table ]

        /// <summary>
        /// Keys such as IsMobilePc | AfterHours are single dictionary keys for the combined bit
        /// pattern, so a lookup matches only that exact combination and not either flag on its own.
        /// </summary>
        static Dictionary<Heuristics, int> HeuristicRuleScores = new Dictionary<Heuristics, int>()
{{Heuristics.NetworkAsAtInstallation, 50},
{Heuristics.DifferentNetworkAsAtInstallation, -20},
{Heuristics.VpnAdapterInUse, 121},
{Heuristics.AdServerAsAtInstallation, 85},
{Heuristics.AdServerVisible, 95},
{Heuristics.AdServerMissing, -30},
{Heuristics.DnsDomainsAsAtInstallation, 45},
{Heuristics.DnsDomainMissing, -20},
{Heuristics.IsPrintServer, 130},
// desktops are always in same environment as printer. A user is less likely to be near their desktop if it is off.
{Heuristics.IsDesktopPc, 95}, 
				{Heuristics.IsMobilePc | Heuristics.AfterHours, -32},
{Heuristics.IsMobilePc | Heuristics.OfficeHours, 27},
					{Heuristics.IsMobilePc | Heuristics.DeviceNormallyUsedAfterHours, -40},
{Heuristics.IsMobilePc | Heuristics.DeviceNormallyUsedOfficeHours, 15},
};

        #endregion

        #region [ heuristic lookup backing ]

        /// <summary>
        /// Returns the DomainName of the first stored network whose hash equals
        /// InstallTimeNetworkHash, or null when none matches, including when the list is empty.
        /// </summary>
        private string GetLoggedOnUsersDomain()
        {
            return devices.NetworkConfigurations.Where(n => n.NetworkHash == devices.InstallTimeNetworkHash)
                .FirstOrDefault()?.DomainName;
        }

        /// <summary>
        /// Order matters: the configuration is built first, ProcessNetworkRules adds any unseen
        /// network and printer, and the final save persists those additions. When GetNetworkConfig
        /// throws for lack of a domain, nothing is recorded or saved for the job.
        /// </summary>
        public void ProcessJob(Job job, string printJobUserDomainName, Guid logicalPrinterGuid, bool includeDiagnosticDetail = true)
        {
            var networkConfig = GetNetworkConfig(printJobUserDomainName);
            var heuristic = ProcessNetworkRules(networkConfig, logicalPrinterGuid, DateTime.Now);
            var confidence = OfficeNetworkTypeConfidence(heuristic);

            if (includeDiagnosticDetail)
            {
                Logger.LogVerbose("Processed job for printer {0} - heuristic {1}, confidence {2}", logicalPrinterGuid, heuristic, confidence);
            }

            SaveDevicePrintHistory();
        }

        /// <summary>
        /// retrieve the logged on users domain from active directory or domain in use at installation
        /// and encapsulates the details of the network its on
        /// </summary>
        /// <param name="printJobUserDomainName"></param>
        /// <returns></returns>
        NetworkConfiguration GetNetworkConfig(string printJobUserDomainName = null)
        {
            // A null argument falls back to the domain of the stored install-time network.
            var domainName = printJobUserDomainName != null? printJobUserDomainName: GetLoggedOnUsersDomain();
            // A fresh id is generated on every call; ProcessNetworkRules stores yet another new id
            // for an unseen network.
            var deviceId = Guid.NewGuid();

            if (domainName != null)
            {
                var nics = queryNetworkAdapters.GetNetworkAdapters();
                var configStrings = nics.Select(n => $"{n.IPAddress}|{n.Gateway}|{domainName}");
                var networkStrings = nics.Select(n => $"{n.IPAddress}|{n.Gateway}");
                var hostAddressStrings = new string[] { $"{HttpRuntime.Instance.UserHostAddress()}"};
                var networkHash=  (uint)string.Join("|", networkStrings.Union(hostAddressStrings)).GetHashCode();
                // hash on ip/gateway but not domain - clear toggle providing using another network that has same gateway ip address
                var configHash = (uint)string.Join("|", configStrings).GetHashCode();

                return new NetworkConfiguration
                {
                    DeviceId = deviceId,
                    ConfigurationHash = configHash,
                    NetworkHash = networkHash,
                    NetworkAdapters = nics.ToArray(),
                    DnsDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName,
                    DomainName = domainName
                };
            }
            // Reached only when neither the argument nor the stored install-time network supplies
            // a domain.
            throw new Exception("unable to determine domain name of login id");
        }

        /// <summary>
        /// When the KnownEvritroTimeZone registry value exists, it is added in hours to UTC;
        /// otherwise the time is used as given. Returns true only Monday to Friday at hour 18 or
        /// later or hour 7 or earlier. For example, Tuesday 07:59 is true, Tuesday 08:00 is false,
        /// and any Saturday or Sunday time is false.
        /// </summary>
        bool IsAfterHours(DateTime datetime)
        {
            var timezoneOffset = RegistryHive.EvritroServer.GetDwordAs<int?>("KnownEvritroTimeZone", null);
            var deltatime = timezoneOffset.HasValue ? datetime.ToUniversalTime() + TimeSpan.FromHours(timezoneOffset.Value) : datetime;
            return deltatime.DayOfWeek != DayOfWeek.Saturday && deltatime.DayOfWeek != DayOfWeek.Sunday && (deltatime.Hour >= 18 || deltatime.Hour <= 7);
        }

        /// <summary>
        /// Heuristic machine state updated in fashion where a user might not be biometically authenticated
        /// However, job is marked and uses tags that indicates the job was released from a users machine
        /// Still requires a hokey relationship between the job, detectable network and its state when spooled to AD/domain.
        /// </summary>
        /// <param name="networkConfig"></param>
        /// <param name="logicalPrinterGuid"></param>
        /// <param name="submittedTime"></param>
        /// <returns></returns>
        Heuristics ProcessNetworkRules(NetworkConfiguration networkConfig, Guid logicalPrinterGuid,DateTime submittedTime)
        {

            // new network as at installation - network config added to our store
            if (!devices.NetworkConfigurations.Any(n => n.NetworkHash == networkConfig.NetworkHash))
            {
                // An unseen network is stored with its own new DeviceId and BecameNetworkState
                // None.
                devices.NetworkConfigurations.Add(new NetworkConfiguration
                {
                    NetworkHash = networkConfig.NetworkHash,
                    DeviceId = Guid.NewGuid(),
                    ConfigurationHash = networkConfig.ConfigurationHash,
                    NetworkAdapters = networkConfig.NetworkAdapters,
                    DomainName = networkConfig.DomainName,
                    DnsDomain = networkConfig.DnsDomain,
                    BecameNetworkState = NetworkStateMask.None
                });
            }

            // create job routes during installation, heuristic logic assumes users are honest
            if (!devices.LogicalPrinterJobs.Any(l => l.LogicalPrinterGuid == logicalPrinterGuid))
            {
                // The network index is always found here, because the step above has just ensured
                // that the network is in the list.
                var newRouteHistory = new LogicalPrinterJob
                {
                    JobTimestamp = submittedTime,
                    NetworkHash = networkConfig.NetworkHash,
                    NetworkIndex = devices.NetworkConfigurations.FindIndex(n => n.NetworkHash == networkConfig.NetworkHash),
                    LogicalPrinterGuid = logicalPrinterGuid
                };

                // The entry is added before its flags are set; because the same object is updated
                // afterwards, the stored entry carries them.
                devices.LogicalPrinterJobs.Add(newRouteHistory);

                // printing history is more important when a output device first added
                newRouteHistory.BecameEligibleAfterHours = IsAfterHours(submittedTime)?true:false;
                // Exactly one of the two flags ends up true, decided by IsAfterHours at the
                // submitted time.
                newRouteHistory.BecameEligibleDuringOfficeHours = !newRouteHistory.BecameEligibleAfterHours;
            }

            // The network is always present at this point, so the index is never -1.
            var netSelected = devices.NetworkConfigurations.IndexOf(devices.NetworkConfigurations.FirstOrDefault(n => n.NetworkHash == networkConfig.NetworkHash));
            // Converts the stored NetworkStateMask to its name and parses it back, then
            // reinterprets that integer value as Heuristics.
            return (Heuristics)(int)Enum.Parse(typeof(NetworkStateMask), devices.NetworkConfigurations[netSelected].BecameNetworkState.ToString());
        }

        /// <summary>
        /// used to determine device printing route based on state of its current network and activity on that network
        /// </summary>
        /// <param name="heuristic"></param>
        /// <returns></returns>
        public int OfficeNetworkTypeConfidence(Heuristics heuristic)
        {
			return 0;
        }

        /// <summary>
        /// True only when every bit of flag is set in value; a zero flag is true for any value.
        /// </summary>
        bool FlagEnabled(Heuristics value,Heuristics flag)
        {
            return (value & flag) == flag;
        }

        /// <summary>
        /// Exact complement of FlagEnabled for the same arguments.
        /// </summary>
        bool FlagDisabled(Heuristics value, Heuristics flag)
        {
            return (value & flag) != flag;
        }

        /// <summary>
        /// Returns the first stored network with that hash, or null.
        /// </summary>
        NetworkConfiguration GetNetwork(uint networkHash)
        {
            return devices.NetworkConfigurations.FirstOrDefault(n => n.NetworkHash == networkHash);
        }

        bool IsVpn(NetworkConfiguration network)
        {
            return network.NetworkAdapters.Any(adapter => adapter.Type.Contains("Ethernet") || adapter.Type.Contains("Wireless") || adapter.Type.Contains("Wi-Fi"));
        }

        string FindAdServer(string userdomain)
        {
            return null;
        }
       
        /// <summary>
        /// Returns the child's text only when the child exists and has no child elements of its
        /// own, otherwise null; for &lt;a&gt;&lt;b&gt;x&lt;/b&gt;&lt;/a&gt;, asking a for b gives
        /// "x", but asking the root for a gives null.
        /// </summary>
        string GetValue(XElement node,XName name)
        {
            var n = node.Element(name);
            return n != null && n.HasElements == false ? n.Value : null;
        }

        #endregion

        #endregion
    }
}
