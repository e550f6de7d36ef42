using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using ElteLix.Library;

namespace ElteLix.PrintAgent.HomeDeviceDetection {
 //  We do not use the GetPhysicalAdapters function from Electron for HDD status as we require a lot more information about the
 //  network adapters on the device than we glean from its output. Instead we make our own versions of the Network Adapter and
 //  Network Configuration classes that are localised to HDD.

    [DataContract(Namespace = "http://www.printvendor.example/Beacon/PrintAgent")]
    public partial class NetworkAdapter {
        /// <summary>
        /// All members marked IsRequired must be present when deserializing; a payload missing any
        /// of them is rejected by the DataContractSerializer rather than defaulted.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string SettingID { get; set; }

        [DataMember(IsRequired = true)]
        public string Description { get; set; }

        /// <summary>
        /// Array members hold one entry per configured value, so an adapter with several addresses
        /// or servers lists each one here.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string[] DhcpServer { get; set; }

        [DataMember(IsRequired = true)]
        public string DnsDomain { get; set; }

        [DataMember(IsRequired = true)]
        public string[] DnsServer { get; set; }

        [DataMember(IsRequired = true)]
        public string MacAddress { get; set; }

        /// <summary>
        /// Ipv4Address, Ipv4Network and Ipv4Mask are separate arrays; callers pairing them by index
        /// must keep them the same length and order.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string[] Ipv4Address { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Ipv6Address { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Ipv4Network { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Ipv4Mask { get; set; }

        [DataMember(IsRequired = true)]
        public string[] IpGateway { get; set; }

        [DataMember(IsRequired = true)]
        public string ServiceName { get; set; }

        [DataMember(IsRequired = true)]
        public string InterfaceType { get; set; }

        // included for Diags/Support - not explicitly sent back to the device
        public string AdapterString { get; set; }
    }


    /// <summary>
    /// Per-printer job statistics used to weigh whether a logical printer is an office or a home
    /// printer.
    /// </summary>
    [DataContract(Namespace = "http://www.printvendor.example/Beacon/PrintAgent")]
    public partial class LogicalPrinterJob {
        [DataMember(IsRequired = true)]
        public int JobCountOfficeHours { get; set; }

        [DataMember(IsRequired = true)]
        public int JobCountAfterHours { get; set; }

        [DataMember(IsRequired = true)]
        public Guid LogicalPrinterGuid { get; set; }

        /// <summary>
        /// Ties these counts to the network the printer was seen on, matching
        /// NetworkConfiguration.NetworkHash.
        /// </summary>
        [DataMember(IsRequired = true)]
        public UInt32 NetworkHash { get; set; }

        /// <summary>
        /// With EmitDefaultValue false a zero value is left out of the payload, and reads back as
        /// zero when absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public UInt32 LastHeuristicMatches { get; set; }

        [DataMember(IsRequired = true)]
        public int LastOfficePrintConfidence { get; set; }
    }


    /// <summary>
    /// Snapshot of the machine's network state; AdapterString is not a DataMember, so it is never
    /// serialized.
    /// </summary>
    [DataContract(Namespace = "http://www.printvendor.example/Beacon/PrintAgent")]
    public partial class NetworkConfiguration {
        [DataMember(IsRequired = true)]
        public UInt32 NetworkHash { get; set; }

        // included for Diags/Support - not explicitly sent back to the device
        public string AdapterString { get; set; }

        [DataMember(IsRequired = true)]
        public NetworkAdapter[] NetworkAdapters { get; set; }

        [DataMember(IsRequired = true)]
        public string AdServer { get; set; }

        [DataMember(IsRequired = true)]
        public string[] DnsDomains { get; set; }
    }
}
