/*
 * Mirrors the Win32 DEVMODE structure so printer and device settings can be passed to and from
 * native calls by marshaling. The private fields must keep exactly this order and these widths,
 * because sequential layout maps them byte for byte onto the native block. The public properties
 * are plain accessors over those fields, with no checks or conversion.
 */
using System.Runtime.InteropServices;

namespace SecurePullPrint.Service.Windows
{
	//
	// https://msdn.microsoft.com/en-us/library/windows/desktop/dd183565(v=vs.85).aspx
	// 
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct DevMode
	{
		/// <summary>
		/// Both string fields are fixed inline buffers of 32 characters, including the terminator;
		/// with CharSet.Auto on Windows they are UTF-16, so each takes 64 bytes, and longer values
		/// are cut to fit when marshaled.
		/// </summary>
		const int CCHDEVICENAME = 32;
		const int CCHFORMNAME = 32;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
		string deviceName;
		short specificationVersion;
		short driverVersion;
		/// <summary>
		/// size holds the byte size of the public part of the block and driverExtra the count of
		/// driver-private bytes that native code places directly after it, so a native buffer can
		/// be larger than this struct.
		/// </summary>
		short size;
		short driverExtra;

		/// <summary>
		/// Marshaled as a 4-byte unsigned value to match the native bit mask; its bits tell native
		/// code which of the later members hold meaningful values.
		/// </summary>
		[MarshalAs(UnmanagedType.U4)]
		DevModeFields fields;

		/// <summary>
		/// From orientation through printQuality, these members sit where the native structure has
		/// a union with display position fields; this layout exposes only the printer view of that
		/// storage.
		/// </summary>
		short orientation;

		short paperSize;
		short paperLength;
		short paperWidth;
		short scale;
		short copies;
		short defaultSource;
		short printQuality;
		short color;
		short duplex;
		short yResolution;
		short trueTypeOption;
		short collate;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
		string formName;

		/// <summary>
		/// logicalPixels is the last 2-byte member; from bitsPerPixel on, every member is 4 bytes
		/// wide, matching the native display and ICM fields.
		/// </summary>
		short logicalPixels;
		int bitsPerPixel;
		int pixelsWidth;
		int pixelsHeight;
		int displayFlags;
		int displayFrequency;
		int icmMethod;
		int icmIntent;
		int mediaType;
		int ditherType;
		/// <summary>
		/// The two reserved members hold their place so that panningWidth and panningHeight land at
		/// the right offsets.
		/// </summary>
		int reserved1;
		int reserved2;
		int panningWidth;
		int panningHeight;

		#region Public Properties

		/// <summary>
		/// Because DevMode is a struct, these setters change only the copy they are called on; a
		/// changed value must be assigned back or passed by reference to reach the caller's
		/// instance.
		/// </summary>
		public int BitsPerPixel
		{
			get { return this.bitsPerPixel; }
			set { this.bitsPerPixel = value; }
		}

		public short Collate
		{
			get { return this.collate; }
			set { this.collate = value; }
		}

		public short Color
		{
			get { return this.color; }
			set { this.color = value; }
		}

		public short Copies
		{
			get { return this.copies; }
			set { this.copies = value; }
		}

		public short DefaultSource
		{
			get { return this.defaultSource; }
			set { this.defaultSource = value; }
		}

		public string DeviceName
		{
			get { return this.deviceName; }
			set { this.deviceName = value; }
		}

		public int DisplayFlags
		{
			get { return this.displayFlags; }
			set { this.displayFlags = value; }
		}

		public int DisplayFrequency
		{
			get { return this.displayFrequency; }
			set { this.displayFrequency = value; }
		}

		public int DitherType
		{
			get { return this.ditherType; }
			set { this.ditherType = value; }
		}

		public short DriverExtra
		{
			get { return this.driverExtra; }
			set { this.driverExtra = value; }
		}

		public short DriverVersion
		{
			get { return this.driverVersion; }
			set { this.driverVersion = value; }
		}

		public short Duplex
		{
			get { return this.duplex; }
			set { this.duplex = value; }
		}

		/// <summary>
		/// Setting a value property alone does not make native code honor it; the matching bit in
		/// Fields must also be set.
		/// </summary>
		public DevModeFields Fields
		{
			get { return this.fields; }
			set { this.fields = value; }
		}

		public string FormName
		{
			get { return this.formName; }
			set { this.formName = value; }
		}

		public int IcmIntent
		{
			get { return this.icmIntent; }
			set { this.icmIntent = value; }
		}

		public int IcmMethod
		{
			get { return this.icmMethod; }
			set { this.icmMethod = value; }
		}

		public short LogicalPixels
		{
			get { return this.logicalPixels; }
			set { this.logicalPixels = value; }
		}

		public int MediaType
		{
			get { return this.mediaType; }
			set { this.mediaType = value; }
		}

		public short Orientation
		{
			get { return this.orientation; }
			set { this.orientation = value; }
		}

		public short PaperLength
		{
			get { return this.paperLength; }
			set { this.paperLength = value; }
		}

		public short PaperSize
		{
			get { return this.paperSize; }
			set { this.paperSize = value; }
		}

		public short PaperWidth
		{
			get { return this.paperWidth; }
			set { this.paperWidth = value; }
		}

		public int PixelsHeight
		{
			get { return this.pixelsHeight; }
			set { this.pixelsHeight = value; }
		}

		public int PixelsWidth
		{
			get { return this.pixelsWidth; }
			set { this.pixelsWidth = value; }
		}

		public short PrintQuality
		{
			get { return this.printQuality; }
			set { this.printQuality = value; }
		}

		public short Scale
		{
			get { return this.scale; }
			set { this.scale = value; }
		}

		public short Size
		{
			get { return this.size; }
			set { this.size = value; }
		}

		public short SpecificationVersion
		{
			get { return this.specificationVersion; }
			set { this.specificationVersion = value; }
		}

		public short TrueTypeOption
		{
			get { return this.trueTypeOption; }
			set { this.trueTypeOption = value; }
		}

		public short YResolution
		{
			get { return this.yResolution; }
			set { this.yResolution = value; }
		}

		#endregion
	}
}
