using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Interface provides access to SNMP monitoring via the scan service.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("cccc7fcc-ebfa-474d-b7b3-ddebd36bfe74")]
	public interface IAssetManagement
	{
        /// <summary>
        /// The result is returned as a key-value bag, so COM clients can read SNMP values without a
        /// fixed schema.
        /// </summary>
        IKeyValueBag GetInformationSnmp(string networkAddress);
	}
}
