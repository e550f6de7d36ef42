using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Linq;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PortCorrectionTool
{
	/// <summary>
	/// Wraps spooler enumeration, port creation and deletion, and printer updates; a null server
	/// means the local machine throughout.
	/// </summary>
	class PrintHelper : IPrintHelper
	{
		/// <summary>
		/// Lists all printers on the given server
		/// </summary>
		/// <param name="server">Print server name or null for local machine</param>
		/// <returns>List of printers for the server</returns>
		public IList<Printer> ListPrinters(string server)
		{	
			try
			{
				// EnumPrinters expects a UNC-style server name, so a bare host name gets the \\
				// prefix; null is passed through for the local machine.
				if (server != null && !server.StartsWith(@"\\")) { server = @"\\" + server; }
				var portsList = ListPorts(server);
				// ToDictionary throws on a duplicate port name, which the outer catch turns into a
				// failed listing.
				var portNames = portsList.ToDictionary(p => p.PortName);

				uint requiredBufferSize; // Number of bytes required to store all the information
				uint printersReturned; // Number of printers stored

				var flags = NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL | NativeMethods.PrinterEnumFlags.PRINTER_ENUM_NAME;

				// Determine the buffer size required for the enum
				using (var noData = new SafeLocalAllocHandle())
				{
					// First call passes a zero-length buffer only to learn the required size; its
					// failure return is expected and ignored.
					NativeMethods.EnumPrinters(flags, server, 2, noData, 0, out requiredBufferSize, out printersReturned);
				}

				// If there are no printers there is nothing else to do
				if (requiredBufferSize == 0)
				{
					// A required size of zero means no printers, so no buffer is allocated.
					return new List<Printer>(); //return empty list
				}

				//allocate the buffer into which we will read the printer information
				using (var enumBufferPtr = SafeLocalAllocHandle.Allocate((int)requiredBufferSize, LocalAllocFlags.LMEM_FIXED))
				{
					uint bytesEnumerated;

					// Read the buffer from the spooler and enumerate the printers
					if (!NativeMethods.EnumPrinters(flags, server, 2, enumBufferPtr, requiredBufferSize, out bytesEnumerated, out printersReturned))
					{
						const int ERROR_INVALID_NAME = 123;
						var win32Error = Marshal.GetLastWin32Error();

						// An invalid name means the spooler on that server could not be opened;
						// this is reported and treated as no printers rather than an error.
						if (win32Error == ERROR_INVALID_NAME)
						{
							Log.ReportWarning("Unable to open spooler process on {0}.",server??"");
							return new List<Printer>(); //return empty list
						}
							
						// An unexpected error occurred, report it
						throw new Win32Exception(win32Error);
					}

					var retList = new List<Printer>((int) printersReturned);

					// Store the printer information into the printer info structure and add it to the return list
					if (!Misc.AccessSafeHandle(enumBufferPtr, (handle) =>
						{
							// Entries are packed PRINTER_INFO_2 records, so entry i sits at i
							// times the struct size; with a 136-byte struct, entry 2 starts at
							// byte 272.
							for (var i = 0; i < printersReturned; i++)
							{
								var printerPtr = (IntPtr) ((long)handle + i * Marshal.SizeOf(typeof (NativeMethods.PRINTER_INFO_2)));
								NativeMethods.PRINTER_INFO_2? printerinfo2 = null;
								try
								{
									printerinfo2 = (NativeMethods.PRINTER_INFO_2) Marshal.PtrToStructure(printerPtr, typeof (NativeMethods.PRINTER_INFO_2));
									var printer = new Printer(printerinfo2.Value);
									// A printer whose port is not in the port list keeps a null
									// Port, which makes IsTCP false.
									if(portNames.ContainsKey(printer.PortName))
									{
										printer.Port = portNames[printer.PortName];
									}
									retList.Add(printer);
								}
								catch(Exception ex)
								{

									// One bad record is logged and skipped so the remaining
									// printers are still returned.
									Log.ReportError("Exception thrown retrieving printer '{0}' - '{1}'",  printerinfo2.HasValue ? printerinfo2.Value.pPrinterName : "Unknown",ex.Message);
								}
							}
						}))
					{
						throw new Exception("Could not access printer information buffer");
					}

					return retList;
				}
			}
			catch(Exception ex)
			{
				// Every failure, including Win32 errors, is rethrown as a plain Exception carrying
				// only the message.
				throw new Exception(string.Format("Unable to list local printers - {0}",ex.Message));
			}

		}

		/// <summary>
		/// Lists all the printer ports on the given server
		/// </summary>
		/// <param name="serverName">Print server name or null for local machine</param>
		public IList<Port> ListPorts(string serverName)
		{
			try
			{
				uint bufferSize = 0; // Number of bytes required to store all the information
				uint portsReturned = 0; // Number of ports stored

				if (serverName != null && !serverName.StartsWith(@"\\")) { serverName = @"\\" + serverName; }

				// Determine the buffer size required for the enum
				using (var noData = new SafeLocalAllocHandle())
				{
					// Size query only; the buffer size comes back in bufferSize even though the
					// call itself fails.
					NativeMethods.EnumPorts(serverName, 2, noData, 0, out bufferSize, out portsReturned);
				}

				// If there are no ports there is nothing else to do
				if (bufferSize == 0)
				{
					return new List<Port>();
				}

				//allocate the buffer into which we will read the port information
				using (var enumBufferPtr = SafeLocalAllocHandle.Allocate((int)bufferSize, LocalAllocFlags.LMEM_FIXED))
				{
					// Read the buffer from the spooler and enumerate the ports
					if (!NativeMethods.EnumPorts(serverName, 2, enumBufferPtr, bufferSize, out bufferSize, out portsReturned))
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}

					var retList = new List<Port>((int)portsReturned);

					// Store the port information into the port info structure and add it to the return list
					if (!Misc.AccessSafeHandle(enumBufferPtr, (handle) =>
						{
							for (var i = 0; i < portsReturned; i++)
							{
								var portInfo2 = (NativeMethods.PORT_INFO_2)Marshal.PtrToStructure(
									(IntPtr)((long)handle + i * Marshal.SizeOf(typeof(NativeMethods.PORT_INFO_2))), typeof(NativeMethods.PORT_INFO_2));
								// The server name passed on already has its \\ prefix, and Port
								// strips and rebuilds it.
								retList.Add(new Port(portInfo2, serverName));
							}
						}))
					{
						throw new Exception("Could not access port information buffer");
					}

					return retList;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Unable to list printer ports - {0}", ex.Message));
			}
		}

		public void CreateTcpPort(Port port, string server)
		{
			Log.ReportInfo("Creating new port '{0}'",port.PortName);
			// Builds the \\server\ prefix for the Xcv name, or an empty prefix for the local
			// machine, so the monitor is addressed as ",XcvMonitor Standard TCP/IP Port".
			server = server == null ? "" : server.Trim('\\');
			server = server.Length == 0 ? "" : @"\\" + server + @"\";
			var printerName = string.Format("{0},XcvMonitor {1}", server,  "Standard TCP/IP Port");

			using (SafePrinterHandle spool = OpenPrinter(printerName,NativeMethods.OpenPrinterAccessMask.SERVER_ACCESS_ADMINISTER))
			{
				int returnCode;
				int outputSize;
				// AddPort takes the port's PORT_DATA_1 as input; its sztPortName must already hold
				// the new name.
				if (!NativeMethods.XcvData(spool,"AddPort",ref port.PortData,Marshal.SizeOf(port.PortData),null,0,out returnCode,out outputSize) || outputSize != 0)
				{
					throw new Exception(string.Format("Could not correct Tcp port for {0} ) - {1}", outputSize,Marshal.GetLastWin32Error()));
				}
			}
		}

		public void DeleteTcpPort(string server, string portName)
		{
			Log.ReportInfo("Deleting '{0}'",portName);
			var monitorName = "Standard TCP/IP Port";

			server = server == null ? "" : server.Trim('\\');
			server = server.Length == 0 ? "" : @"\\" + server + @"\";
			var printerName = string.Format("{0},XcvMonitor {1}", server, monitorName);

			var deleteInfo = new NativeMethods.DELETE_PORT_DATA_1()
				{
					dwVersion = 1,
					sztPortName = portName
				};

			using (var spool = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.SERVER_ALL_ACCESS))
			{
				int returnCode;
				int outputSize;
				if (!NativeMethods.XcvData(spool, "DeletePort", ref deleteInfo, Marshal.SizeOf(typeof(NativeMethods.DELETE_PORT_DATA_1)), null, 0, out returnCode, out outputSize) || outputSize != 0)
				{
					throw new Exception(string.Format("Could not delete the port (status code {0})", outputSize));
				}
			}
			Log.ReportInfo("Deleted '{0}'", portName);
		}

		/// <summary>
		/// Returns a Port with a null PortName when no port matches, so callers test PortName for
		/// existence.
		/// </summary>
		public Port FindPort(string serverName, string portName)
		{
			return new Port(FindPortInternal(serverName, portName),serverName);
		}

		public void UpdatePrinter(Printer printer)
		{
			using (SafePrinterHandle printerHandle = OpenPrinter(printer.PrinterName, NativeMethods.OpenPrinterAccessMask.PRINTER_ACCESS_ADMINISTER))
			{
				// Issue the printer update
				if (!NativeMethods.SetPrinter(printerHandle, 2, ref printer.info2, NativeMethods.PrinterCommand.None))
				{
					throw new Exception(string.Format("Could not update printer '{0}' - {1}",printer.PrinterName, Marshal.GetLastWin32Error()));
				}
			}
		}

		/// <summary>
		/// Opens a printer and returns the safe handle of that printer
		/// </summary>
		/// <param name="printerName">Printer name for local printers or UNC print server and printer name for attached queues</param>
		/// <returns>Safe printer handle</returns>
		private SafePrinterHandle OpenPrinter(string printerName, NativeMethods.OpenPrinterAccessMask? desiredAccess)
		{
			SafePrinterHandle safeHandle;
			int lastError;

			if (!OpenPrinterInternal(printerName, desiredAccess, out safeHandle, out lastError))
			{
				throw new Win32Exception(lastError);
			}

			return safeHandle;
		}

		/// <summary>
		/// Opens a printer, returning an error if there is no result
		/// </summary>
		/// <param name="printerName">Printer name to open. For remote printers use the form \\serverName\printerName</param>
		/// <param name="safeHandle">SafePrinterHandle representing the printer which must be closed with ClosePrinter</param>
		/// <param name="lastError">The last error returned from the operating system</param>
		/// <returns>True if the printer was opened, false otherwise</returns>
		private bool OpenPrinterInternal(string printerName, NativeMethods.OpenPrinterAccessMask? desiredAccess, out SafePrinterHandle safeHandle, out int lastError)
		{

			// Open a printer handle
			var printerDefaults = new NativeMethods.PRINTER_DEFAULTS();
			if (desiredAccess.HasValue)
			{
				printerDefaults.DesiredAccess = desiredAccess.Value;
			}
			// The last error is captured right after the call, before any other call can overwrite
			// it.
			var result = NativeMethods.OpenPrinter(printerName, out safeHandle, ref printerDefaults);
			lastError = Marshal.GetLastWin32Error();

			return result;
		}

		/// <summary>
		/// Returns an all-null PORT_INFO_2 when no port has exactly this name; the comparison is
		/// case-sensitive.
		/// </summary>
		private NativeMethods.PORT_INFO_2 FindPortInternal(string serverName, string portName)
		{
			var foundPort = new NativeMethods.PORT_INFO_2()
			{
				pDescription = null,
				pMonitorName = null,
				pPortName = null,
				fPortType = 0,
				Reserved = 0
			};

			uint bufferSize;
			uint portsReturned;

			// Determine the buffer size required for the enum
			using (var noData = new SafeLocalAllocHandle())
			{
				// Unlike ListPorts, the server name is used as given, so a caller must supply any
				// \\ prefix itself.
				NativeMethods.EnumPorts(serverName, 2, noData, 0, out bufferSize, out portsReturned);
			}

			//allocate the buffer into which we will read the port information
			using (var enumBufferPtr = SafeLocalAllocHandle.Allocate((int)bufferSize, LocalAllocFlags.LMEM_FIXED))
			{
				uint bytesEnumerated;

				// Read the buffer from the spooler and enumerate the ports, returning an error if there is a problem
				if (!NativeMethods.EnumPorts(serverName, 2, enumBufferPtr, bufferSize, out bytesEnumerated, out portsReturned))
				{
					throw new Win32Exception(String.Format("Could not enumerate ports - {0}",Marshal.GetLastWin32Error()));
				}

				// This is OK as enumBufferPtr is backed by a SafeHandle.
				bool ptrWasAddedToRefCount = false;
				try
				{
					// The reference count keeps the buffer alive while raw pointers into it are
					// read.
					enumBufferPtr.DangerousAddRef(ref ptrWasAddedToRefCount);

					for (var i = 0; i < portsReturned; i++)
					{
						var port = (NativeMethods.PORT_INFO_2)Marshal.PtrToStructure(
							(IntPtr)((long)enumBufferPtr.DangerousGetHandle() + i * Marshal.SizeOf(typeof(NativeMethods.PORT_INFO_2))),
							typeof(NativeMethods.PORT_INFO_2));

						if (String.Compare(port.pPortName,portName,StringComparison.Ordinal) == 0)
						{
							foundPort = port;
							break;
						}
					}
				}
				finally
				{

					if (ptrWasAddedToRefCount)
					{
						enumBufferPtr.DangerousRelease();
					}
				}
			}
			return foundPort;
		}
	}
}
