using System;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PortCorrectionTool
{
	class Printer
	{
		/// <summary>
		/// A public field so it can be passed by ref to SetPrinter.
		/// </summary>
		public NativeMethods.PRINTER_INFO_2 info2;

		public Port Port
		{
			get;
			set;
		}

		public Printer(NativeMethods.PRINTER_INFO_2 info2)
		{
			this.info2 = info2;
		}
		
		public string ServerName
		{
			get{return info2.pServerName; }
		}

		public string PrinterName
		{
			get{return info2.pPrinterName; }
		}

		public string ShareName
		{
			get{return info2.pShareName; }
		}

		public string PortName
		{
			get { return info2.pPortName;}
			// Setting this changes only the in-memory record; UpdatePrinter must be called to
			// apply it.
			set { info2.pPortName = value; }
		}

		public string DriverName
		{
			get { return info2.pDriverName; }
		}

		public string Comment
		{
			get { return info2.pComment;}
		}

		public string Location
		{
			get { return info2.pLocation;}
		}

		public string SepFile
		{
			get { return info2.pSepFile; }
		}

		public string PrintProcessor
		{
			get { return info2.pPrintProcessor; }
		}

		public string DataType
		{
			get { return info2.pDatatype; }
		}
		#pragma warning disable 1591

		public string Parameters
		{
			get { return info2.pParameters; }
		}
		#pragma warning restore 1591

		/// <summary>
		/// Get the attributes of the printer
		/// </summary>
		public UInt32 Attributes
		{
			get { return info2.Attributes; }
		}

		/// <summary>
		/// Printer status
		/// </summary>
		public UInt32 Status
		{
			get { return info2.Status; }
		}

		public UInt32 CountJobs
		{
			get
			{
				//"Number of jobs queued for printing on this printer." MSDN
				return info2.cJobs;
			}
		}

		public UInt32 AveragePPM
		{
			get {
				//"Average number of pages printed per minute, as calculated by the print driver for the printer." MSDN
				return info2.AveragePPM;
			}
		}

		/// <summary>
		/// Whether the printer uses the TCPIP port monitor
		/// </summary>
		public bool IsTCP
		{
			get
			{
				// A null Port means the printer's port was not found when printers were listed.
				if (Port== null)
				{
					return false;
				}
				return String.Compare(Port.MonitorName, "TCPMON.DLL", StringComparison.OrdinalIgnoreCase) == 0;
			}
		}

		/// <summary>
		/// Whether the port name has the IP_ socket prefix
		/// </summary>
		public bool IsPortNameIP
		{
			get
			{
				// Throws when PortName is null; the check ignores case.
				return PortName.StartsWith("IP_", StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}
