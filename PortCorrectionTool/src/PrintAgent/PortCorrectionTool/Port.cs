/*
 * Represents one spooler port built from a PORT_INFO_2 entry. The constructor copies the name,
 * monitor, description and type. For ports on the standard TCP/IP monitor, it also opens that
 * port's Xcv interface on the given server, queries GetConfigInfo into PortData, and copies the
 * TcpPort_ properties from it. A failed query is logged rather than thrown, so the object is still
 * built, with those properties left at their defaults. PortData is public so it can be renamed and
 * passed back when a port is created.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PortCorrectionTool
{
	class Port
	{

		public NativeMethods.PORT_DATA_1 PortData; // TCP port information

		public Port(NativeMethods.PORT_INFO_2 info2, string server)
		{
			PortName = info2.pPortName;
			MonitorName = info2.pMonitorName;
			Description = info2.pDescription;
			PortType = (NativeMethods.PortType) info2.fPortType;

			// Other monitors never fill PortData, so their TcpPort_ properties stay null or zero.
			if(IsUsingTcpMonitor)
			{
				RetrieveTcpPortInfo(server);
			}
		}

		/// <summary>
		/// Returns whether the tcpmon.dll monitor is used
		/// </summary>
		public bool IsUsingTcpMonitor
		{
			get
			{
				return String.Compare(MonitorName, "TCPMON.DLL", StringComparison.OrdinalIgnoreCase) == 0;
			}
		}

		private void RetrieveTcpPortInfo(string server)
		{
			server = server == null ? "" : server.Trim('\\');
			// Normalises the server name: \\srv or srv becomes \\srv\, while null or empty gives
			// an empty string, so a local port P1 opens ",XcvPort P1".
			server = server.Length == 0 ? "" : @"\\" + server + @"\";
			var printerName = string.Format("{0},XcvPort {1}", server, PortName);
			// PortData is reset before querying so that a failure leaves default fields, not stale
			// ones, for the copies made after the catch.
			PortData = new NativeMethods.PORT_DATA_1();

			try
			{
			    // Open the Xcv
			    SafePrinterHandle spool;
			    var printerDefaults = new NativeMethods.PRINTER_DEFAULTS
			    {
			        DesiredAccess = NativeMethods.OpenPrinterAccessMask.SERVER_ACCESS_ADMINISTER
			    };
			    if (!NativeMethods.OpenPrinter(printerName, out spool, ref printerDefaults))
			    {
			        throw new Win32Exception();
			    }

			    using (spool)
			    {
			        // Get the size of the Xcv properties buffer.
			        int bytesNeeded, outputSize;
			        var configInfoData = new NativeMethods.CONFIG_INFO_DATA_1 {dwVersion = 1};

			        // Explicitly set the buffer size. The callee should ignore this value
			        // and use the input buffer size, and modify the pBytesNeeded parameter
			        // to specify the required buffer size.

			        PortData.cbSize = (uint) Marshal.SizeOf(typeof (NativeMethods.PORT_DATA_1));
			        PortData.dwVersion = 1;

			        // Query the property.
			        if (
			            !NativeMethods.XcvData(spool, "GetConfigInfo", ref configInfoData,
			                Marshal.SizeOf(typeof (NativeMethods.CONFIG_INFO_DATA_1)),
			                ref PortData, Marshal.SizeOf(typeof (NativeMethods.PORT_DATA_1)), out bytesNeeded,
			                out outputSize))
			        {
			            throw new Win32Exception();
			        }
			        // The last out value is treated as an error code: a nonzero value counts as a
			        // failure even when XcvData returned true.
			        if (outputSize != 0)
			        {
			            throw new Win32Exception(outputSize);
			        }
			    }
			}
			catch(Win32Exception ex)
			{
				Log.ReportError("Unable to retrieve TCP Port Information - {0}",ex.Message);
			}

			TcpPort_Address = PortData.sztHostAddress;
			
			// The host name is preferred; the IP address is used only when no host address was
			// reported.
			if (String.IsNullOrEmpty(TcpPort_Address))
				TcpPort_Address = PortData.sztIPAddress;

			TcpPort_Port = PortData.dwPortNumber;
			TcpPort_Protocol = (NativeMethods.PortProtocol)PortData.dwProtocol;
			TcpPort_LprQueueName = PortData.sztQueue;
		}

		public string PortName
		{
			get;
			set;
		}

		public string MonitorName
		{
			get;
			private set;
		}

		public string Description
		{
			get;
			private set;
		}

		public NativeMethods.PortType PortType
		{
			get;
			private set;
		}

		public string TcpPort_Address
		{
			get;
			private set;
		}

		public uint TcpPort_Port
		{
			get;
			private set;
		}

		public NativeMethods.PortProtocol TcpPort_Protocol
		{
			get;
			private set;
		}

		public string TcpPort_LprQueueName
		{
			get;
			private set;
		}

		public override string ToString()
		{
			return Description;
		}
	}
}
