/*
 * Entry point COM clients use to set up and run the print agent: they build a settings bag, pass
 * it to Initialize, then use the exposed service interfaces and start and stop the agent's tasks.
 */
using System;

using System.ComponentModel;
using System.Runtime.InteropServices;

using ElteLix.Library;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Interface for the interop class lets the client create a bag for the settings.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("cccc7fcc-ebfa-474d-b7b3-ddebd36bfe71")]
	public interface IPrintAgentInterop
	{
		[Description("Create a new Key-Value bag (callable before calling Initialize)")]
		IKeyValueBag CreateKeyValueBag();

		/// <summary>
		/// The settings can be a bag from CreateKeyValueBag, filled with SetStringValue.
		/// </summary>
		[Description("Initialize the PrintAgent Interop. Return false if already initialized")]
		bool Initialize(IKeyValueBag settings);

		/// <summary>
		/// Each property hands back one of the other COM interfaces, so clients reach every service
		/// through this one object.
		/// </summary>
		[Description("Gets the BeaconServer interface (for communication).")]
		IBeaconServer BeaconServer { get; }

        [Description("Gets the IPolicyNotficationService to notify users of policy violations")]
        IPolicyNotificationService NotificationService { get; }

        [Description("Gets the AssetManagement interface (for SNMP collection).")]
        IAssetManagement AssetManagement { get; }

        [Description("Gets the DeviceMonitor interface (for monitoring jobs while being printed at a device).")]
        IDeviceMonitor DeviceMonitor { get; }

		[Description("Start Print Agent tasks")]
		void Start();

		[Description("Stop Print Agent tasks")]
		void Stop();
	}
}
