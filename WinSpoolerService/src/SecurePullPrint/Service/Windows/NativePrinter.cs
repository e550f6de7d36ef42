/*
 * Wraps the Windows print spooler API for local printer management: creating and deleting
 * printers, adding standard TCP ports through the XcvMonitor interface, registering port monitors,
 * storing string tags in a printer's data, and listing printers and installed x64 drivers. Methods
 * that act on one printer open a SafePrinterHandle through OpenPrinter, which throws on failure,
 * and release it with a using block. Enumeration follows the spooler's two-call pattern: a first
 * call with an empty buffer reports the bytes needed, and a second call fills a buffer of that
 * size. Entries are then marshaled from that buffer into managed structures before it is freed.
 * Most failures surface as Win32Exception or Exception carrying the last Win32 error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.ComponentModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ElteLix.Library;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace SecurePullPrint.Service.Windows
{
	internal static class NativePrinter
	{
		#region Public classes and enums

		/// <summary>
		/// REG_SZ marks tag values as registry strings; ERROR_FILE_NOT_FOUND is the code
		/// GetPrinterTag treats as an absent tag rather than a failure.
		/// </summary>
		public const int REG_SZ = 1;
		public const int ERROR_SUCCESS = 0;
		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_INVALID_PRINTER_NAME = 1801;

		#endregion

		#region Public methods

		/// <summary>
		/// Returns true or throws, and never returns false. Printers are always created hidden, and
		/// a Standard port also gets DoCompleteFirst, so for portType Standard the attributes are
		/// Hidden | DoCompleteFirst.
		/// </summary>
		public static bool AddPrinter(string printerName, PrinterPortType portType, string portName, string driverName, string dataType = "RAW", string printProcessor = "WinPrint", string comment = "")
		{
			PrinterAttributes printerAttributes = PrinterAttributes.Hidden;

			if (portType == PrinterPortType.Standard)
			{
				printerAttributes |= PrinterAttributes.DoCompleteFirst;
			}

			NativeMethods.PRINTER_INFO_2 pinfo = new NativeMethods.PRINTER_INFO_2
			{
				pPrinterName = printerName,
				pPortName = portName,
				pDriverName = driverName,
				pPrintProcessor = printProcessor,
				pDatatype = dataType,
				pComment = comment,
				Priority = 1,
				DefaultPriority = 1,
				Attributes = (uint)printerAttributes
			};

			// A null server name with level 2 adds the printer on the local machine from the
			// PRINTER_INFO_2 above; the returned handle is needed only to confirm success, so it
			// is closed at once.
			IntPtr hprinter = NativeMethods.AddPrinter(null, 2, ref pinfo);

			if (hprinter == IntPtr.Zero)
			{
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}

			if (!NativeMethods.ClosePrinter(hprinter))
			{
				throw new System.Exception(string.Format("Could not close printer handle '{0}' - {1}", printerName, Marshal.GetLastWin32Error()));
			}

			return true;
		}

		public static void SetPrinterTag(string printerName, string tagName, string tagValue)
		{
			using (SafePrinterHandle safePrinterHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ALL_ACCESS))
			{
				// The value is stored as its raw UTF-16 bytes under the PrinterDriverData key,
				// typed REG_SZ, and GetPrinterTag decodes it with the same encoding.
				byte[] bytes = Encoding.Unicode.GetBytes(tagValue);
				uint resultCode = NativeMethods.SetPrinterDataExW(safePrinterHandle, "PrinterDriverData", tagName, REG_SZ, bytes, bytes.Length);

				if (resultCode != ERROR_SUCCESS)
				{
					throw new Win32Exception((int)resultCode);
				}
			}
		}

		public static string GetPrinterTag(string printerName, string tagName)
		{
			using (SafePrinterHandle safePrinterHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ALL_ACCESS))
			{
				// A fixed 1024-byte buffer holds up to 512 UTF-16 characters; any result other
				// than success or not-found, including a value too large for the buffer, is
				// thrown.
				byte[] dataBuffer = new byte[1024];
				uint pType;
				uint pcbNeeded;
				uint resultCode = NativeMethods.GetPrinterDataExW(safePrinterHandle, "PrinterDriverData", tagName, out pType, dataBuffer, (uint)dataBuffer.Length, out pcbNeeded);

				if (resultCode == ERROR_FILE_NOT_FOUND)
				{
					return null;
				}

				if (resultCode != ERROR_SUCCESS)
				{
					throw new Win32Exception((int)resultCode);
				}

				// Only pcbNeeded bytes are decoded and trailing NULs are removed, so a stored "ab"
				// read back as 6 bytes with its terminator yields "ab".
				return Encoding.Unicode.GetString(dataBuffer, 0, (int)pcbNeeded).TrimEnd('\0');
			}
		}

		public static void CreateTcpPort(string portName, string server = "", string portType = "Standard TCP/IP Port")
		{
			// Port creation goes through the port monitor's transfer interface: the name
			// ",XcvMonitor " plus the port type opens the monitor itself rather than a printer,
			// which needs server administer access.
			using (SafePrinterHandle safePrinterHandle = OpenPrinter(",XcvMonitor " + portType, NativeMethods.OpenPrinterAccessMask.SERVER_ACCESS_ADMINISTER))
			{
				NativeMethods.PORT_DATA_1 portData = new NativeMethods.PORT_DATA_1
				{
					dwVersion = 1,
					dwProtocol = 1,
					dwPortNumber = 631,
					dwReserved = 0,

					sztPortName = portName,
					sztIPAddress = "127.0.0.1",
					sztSNMPCommunity = "public",
					dwSNMPEnabled = 1,
					dwSNMPDevIndex = 1,
				};

				// cbSize must hold the marshaled size of the structure before the call, and the
				// same size is passed as the input length.
				int size = Marshal.SizeOf(portData);
				portData.cbSize = (uint)size;
				int dwNeeded, pdwStatus;

				// Success has two levels: the call itself can fail, reported by the last Win32
				// error, and the monitor can report a failure status in pdwStatus even when the
				// call succeeds.
				bool returnValue = NativeMethods.XcvData(safePrinterHandle, "AddPort", ref portData, size, null, 0, out dwNeeded, out pdwStatus);
				if (!returnValue)
				{
					throw new Exception(string.Format("Could not create Tcp port for {0} ) - {1}", dwNeeded, Marshal.GetLastWin32Error()));
				}
				if (pdwStatus != ERROR_SUCCESS)
				{
					throw new Win32Exception(pdwStatus);
				}
			}
		}

		public static List<string> FindPrintersNamed(string printerName)
		{
			// Case-insensitive exact match over all local printers; the list holds every match and
			// is empty when none exists.
			return GetLocalPrinters().Select(x => x.pPrinterName).Where(x => string.Equals(x, printerName, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		public static IEnumerable<string> FindPrintersUsingPort(string portName)
		{
			return FindPrintersUsingPort(new[] { portName });
		}

		/// <summary>
		/// The printer list is fetched when this is called, but the port filter runs lazily each
		/// time the result is enumerated; a printer matches if its port equals any of the given
		/// names, ignoring case.
		/// </summary>
		public static IEnumerable<string> FindPrintersUsingPort(string[] portNames)
		{
			return GetLocalPrinters().Where(
				x => portNames.Any(
					portName => string.Equals(x.pPortName, portName, StringComparison.OrdinalIgnoreCase)
				)
			).Select(x => x.pPrinterName);
		}

		public static void DeletePrinter(string printerName)
		{
			using (SafePrinterHandle safePrinterHandle = OpenPrinter(printerName, NativeMethods.OpenPrinterAccessMask.PRINTER_ALL_ACCESS))
			{
				if (!NativeMethods.DeletePrinter(safePrinterHandle))
				{
					throw new System.Exception(string.Format("Could not delete printer '{0}' - {1}", printerName, Marshal.GetLastWin32Error()));
				}
			}
		}

		public static string FindPrinterUsingPort(string portName)
		{
			// Unlike FindPrintersUsingPort, this is a substring test: portName "USB" matches a
			// printer on port "USB001". The first match in enumeration order wins, and null means
			// none matched.
			string portNameLower = portName.ToLower(CultureInfo.InvariantCulture);

			foreach (NativeMethods.PRINTER_INFO_2 printer in GetLocalPrinters())
			{
				if (printer.pPortName.ToLower(CultureInfo.InvariantCulture).Contains(portNameLower))
				{
					return printer.pPrinterName;
				}
			}

			return null;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Uses the same two-call sizing as GetLocalPrinters for a single printer: the first call
		/// with an empty buffer only fills bytesNeeded, so its failure is expected and ignored.
		/// </summary>
		static NativeMethods.PRINTER_INFO_2 GetPrinter(SafePrinterHandle printerHandle)
		{
			uint bytesNeeded;
			const int levelInfo2 = 2;

			using (SafeLocalAllocHandle printerDetailsBufferHandle = new SafeLocalAllocHandle())
			{
				NativeMethods.GetPrinter(printerHandle, levelInfo2, printerDetailsBufferHandle, 0, out bytesNeeded);
			}

			using (SafeLocalAllocHandle printerDetailsBufferHandle = SafeLocalAllocHandle.Allocate((int)bytesNeeded))
			{
				uint bytesUsed;

				if (!NativeMethods.GetPrinter(printerHandle, levelInfo2, printerDetailsBufferHandle, bytesNeeded, out bytesUsed))
				{
					throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
				}

				NativeMethods.PRINTER_INFO_2 info = new NativeMethods.PRINTER_INFO_2();

				// The structure is marshaled inside the using block because its strings point into
				// the buffer that is freed on leaving it.
				if (Misc.AccessSafeHandle(printerDetailsBufferHandle, handle => info =
					(NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(handle, typeof(NativeMethods.PRINTER_INFO_2))) == false)
				{
					throw new System.Exception(string.Format("Could not access printer info - {0}", Marshal.GetLastWin32Error()));
				}

				return info;
			}
		}


		public static IList<NativeMethods.PRINTER_INFO_2> GetLocalPrinters()
		{
			uint probePrintersReturned;
			const uint level2 = 2;
			NativeMethods.PrinterEnumFlags flags = NativeMethods.PrinterEnumFlags.PRINTER_ENUM_LOCAL;
			uint bytesNeeded;

			using (SafeLocalAllocHandle printerEnumBufferHandle = new SafeLocalAllocHandle())
			{
				// Probe call: its return value is ignored because, with a zero-size buffer, it
				// serves only to set bytesNeeded.
				NativeMethods.EnumPrinters(flags, null, level2, printerEnumBufferHandle, 0, out bytesNeeded, out probePrintersReturned);
			}

			// Zero bytes needed means there are no local printers, so an empty list is returned
			// without a second call.
			if (bytesNeeded == 0)
			{
				return new List<NativeMethods.PRINTER_INFO_2>();
			}

			using (SafeLocalAllocHandle printerEnumBufferHandle = SafeLocalAllocHandle.Allocate((int)bytesNeeded))
			{
				uint printersReturned;
				uint bytesUsed;

				if (!NativeMethods.EnumPrinters(flags, null, level2, printerEnumBufferHandle, bytesNeeded, out bytesUsed, out printersReturned))
				{
					throw new System.Exception(string.Format("Could not list printers - {0}", Marshal.GetLastWin32Error()));
				}

				List<NativeMethods.PRINTER_INFO_2> printerInfoList = new List<NativeMethods.PRINTER_INFO_2>((int)printersReturned);
				NativeMethods.PRINTER_INFO_2 info;
				uint i;

				Misc.AccessSafeHandle(printerEnumBufferHandle, handle =>
				{
					for (i = 0; i < printersReturned; i++)
					{
						// Entries lie back to back at a stride of the marshaled struct size; with
						// a size of s, the third printer (i = 2) starts at handle + 2s.
						IntPtr printerInfoPtr = handle + (int)i * Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_2));
						info = (NativeMethods.PRINTER_INFO_2)Marshal.PtrToStructure(printerInfoPtr, typeof(NativeMethods.PRINTER_INFO_2));
						printerInfoList.Add(info);
					}
				});

				return printerInfoList;
			}
		}

		public static IList<string> GetLocalPrinterDriverNames()
		{
			// Starts with a 2048-byte guess and retries with the size the spooler reports. For
			// example, a first call that needs 5000 bytes fails with insufficient buffer,
			// bufferSize becomes 5000, and the second pass succeeds.
			uint bufferSize = 2048;
			uint bytesNeeded;
			int cbStruct = Marshal.SizeOf(typeof(NativeMethods.DRIVER_INFO_1));

			while (true)
			{
				using (SafeLocalAllocHandle printerEnumBufferHandle = SafeLocalAllocHandle.Allocate((int)bufferSize))
				{
					uint driversReturned;

					// The "Windows 4.0" that is commonly used in examples is not correct.
					if (NativeMethods.EnumPrinterDrivers(null, "Windows x64", 1, printerEnumBufferHandle, bufferSize, out bytesNeeded, out driversReturned))
					{
						List<string> printerDrivers = new List<string>();
						IntPtr p = printerEnumBufferHandle.DangerousGetHandle();
						for (int i = 0; i < driversReturned; i++)
						{
							// Each DRIVER_INFO_1 is read at p plus i times its size, still inside
							// the using, so the name strings are copied before the buffer is
							// released.
							NativeMethods.DRIVER_INFO_1 driverInfo = Marshal.PtrToStructure<NativeMethods.DRIVER_INFO_1>(p + cbStruct * i);
							printerDrivers.Add(driverInfo.pName);
						}
						return printerDrivers;
					}
					else
					{
						// Finish now if it's not a not-enough-buffer error
						int lastError = Marshal.GetLastWin32Error();
						if (lastError != NativeMethods.ERROR_INSUFFICIENT_BUFFER && lastError != NativeMethods.ERROR_SUCCESS)
						{
							throw new Win32Exception(lastError);
						}
						// If the call failed yet asks for no more than the current buffer, a retry
						// cannot help, so it throws instead of looping forever.
						if (bytesNeeded <= bufferSize)
						{
							throw new Win32Exception(lastError);
						}
					}
				}
				bufferSize = bytesNeeded;
			}
		}

		public static bool AddPortMonitor(string portMonitorName, string portMonitorPath)
		{
			NativeMethods.MONITOR_INFO_2 info =
				   new NativeMethods.MONITOR_INFO_2
				   {
					   pName = portMonitorName,
					   pEnvironment = null,
					   pDLLName = portMonitorPath
				   };

			// Reports failure through the returned bool rather than an exception; level 2 with a
			// null server and null environment registers the monitor DLL on the local machine.
			return NativeMethods.AddMonitor(
				null, (uint)NativeMethods.DRIVER_LEVEL.DRIVER_LEVEL_02, ref info);
		}
		/// <summary>
		/// Also returns the API result directly; the null server and environment target the local
		/// machine's current environment.
		/// </summary>
		public static bool DeletePortMonitor(string portMonitorName)
		{
			return NativeMethods.DeleteMonitor(
				null, null, portMonitorName);
		}

		private static SafePrinterHandle OpenPrinter(
			string printerName, NativeMethods.OpenPrinterAccessMask? desiredAccess)
		{
			SafePrinterHandle safePrinterHandle;
			int lastError;

			if (!OpenPrinterInternal(printerName, desiredAccess, out safePrinterHandle, out lastError))
			{
				throw new Win32Exception(lastError);
			}

			return safePrinterHandle;
		}

		private static bool OpenPrinterInternal(
			string printerName, NativeMethods.OpenPrinterAccessMask? desiredAccess,
			out SafePrinterHandle safeHandle, out int lastError)
		{
			// When no access is requested, DesiredAccess stays at its zero default.
			NativeMethods.PRINTER_DEFAULTS printerDefaults = new NativeMethods.PRINTER_DEFAULTS();

			if (desiredAccess.HasValue)
			{
				printerDefaults.DesiredAccess = desiredAccess.Value;
			}

			bool success = NativeMethods.OpenPrinter(printerName, out safeHandle, ref printerDefaults);
			// The last error is read immediately after the call so nothing in between can
			// overwrite it; callers decide whether to throw.
			lastError = Marshal.GetLastWin32Error();

			return success;
		}

		#endregion
	}
}
