using System;

// ReSharper disable InconsistentNaming
namespace ElteLix.PrintAgent.HomeDeviceDetection
{
	/// <summary>
	/// Bit mask of heuristics test results for page count source.
	/// </summary>
	[Flags]
	public enum Heuristics : uint
	{
		/// <summary>
		/// Undefined state
		/// </summary>
		None = 0,

		/// <summary>
		/// Error occurred in heuristics processing
		/// </summary>
		HeuristicError = 0x01,

		// PC networks
		/// <summary>
		/// Local network matches the one recorded at installation
		/// </summary>
		NetworkAsAtInstallation = 0x02,

		/// <summary>
		/// Local network differs from the one recorded at installation
		/// </summary>
		DifferentNetworkAsAtInstallation = 0x04,

        // PC VPN use
        /// <summary>
        /// VPN adapter is connected.
        /// </summary>
        VpnAdapterInUse = 0x08,

        /// <summary>
        /// vpn adapter not connected.
        /// </summary>
        VpnAdapterNotInUse = 0x10,

		/// <summary>
		/// Computer has expected domain server.
		/// </summary>
		AdServerAsAtInstallation = 0x20,

		/// <summary>
		/// Computer can see domain server.
		/// </summary>
		AdServerVisible = 0x40,

		/// <summary>
		/// Computer can not see expected domain server
		/// </summary>
		AdServerMissing = 0x80,

		/// <summary>
		/// Computer has never had domain server.
		/// </summary>
		NoAdServer = 0x100,

		/// <summary>
		/// Computer has expected DNS domain.
		/// </summary>
		DnsDomainsAsAtInstallation = 0x200,

		/// <summary>
		/// Computer can see expected DNS domain
		/// </summary>
		DnsDomainVisible = 0x400,

		/// <summary>
		/// Can not see expected dns domain
		/// </summary>
		DnsDomainMissing = 0x80000,

		/// <summary>
		/// No DNS domain.
		/// </summary>
		NoDnsDomain = 0x100000,

		/// <summary>
		/// Is a print server
		/// </summary>
		IsPrintServer = 0x800,

		/// <summary>
		/// Computer is a workstation.
		/// </summary>
		IsWorkstation = 0x1000,

		/// <summary>
		/// Computer is portable.
		/// </summary>
		IsMobilePc = 0x2000,

		/// <summary>
		/// Computer is a desktop.
		/// </summary>
		IsDesktopPc = 0x4000,

		/// <summary>
		/// After hours
		/// </summary>
		AfterHours = 0x008000,

		/// <summary>
		/// During normal office hours.
		/// </summary>
		OfficeHours = 0x010000, 

		/// <summary>
		/// Device normally used after hours
		/// </summary>
		DeviceNormallyUsedAfterHours = 0x20000,

		/// <summary>
		/// Device normally used during office hours
		/// </summary>
		DeviceNormallyUsedOfficeHours = 0x40000
	}
	// ReSharper restore InconsistentNaming
}
