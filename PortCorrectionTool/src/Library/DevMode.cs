/*
 * Holds a managed copy of the Win32 DEVMODE printer and display settings record. ToDevModePtr
 * copies it, plus any driver-private trailing bytes, into one LocalAlloc buffer that native calls
 * can read. Size and DriverExtra must agree with the extra bytes supplied, because together they
 * decide both the buffer length and where those bytes land. The caller owns the returned handle.
 */
using System;
using System.Runtime.InteropServices;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
	/// <summary>
	/// Sequential layout keeps fields in native order. CharSet.Auto picks the character width,
	/// which changes the byte length of the embedded names and so the struct's marshaled size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct DevMode
	{
		private const Int32 CCHDEVICENAME = 32;
		private const Int32 CCHFORMNAME = 32;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
		private String deviceName;

		private Int16 specificationVersion;
		private Int16 driverVersion;
		/// <summary>
		/// Byte size of the public portion as the native side reports it. ToDevModePtr uses it as
		/// the offset where the driver-private bytes start.
		/// </summary>
		private Int16 size;
		/// <summary>
		/// Count of driver-private bytes that follow the public portion. When positive,
		/// ToDevModePtr demands a byte array of exactly this length.
		/// </summary>
		private Int16 driverExtra;

		[MarshalAs(UnmanagedType.U4)]
		private DevModeFields fields;

		private Int16 orientation;
		private Int16 paperSize;
		private Int16 paperLength;
		private Int16 paperWidth;
		private Int16 scale;
		private Int16 copies;
		private Int16 defaultSource;
		private Int16 printQuality;
		private Int16 color;
		private Int16 duplex;
		private Int16 yResolution;
		private Int16 trueTypeOption;
		private Int16 collate;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
		private String formName;

		private Int16 logicalPixels;
		private Int32 bitsPerPixel;
		private Int32 pixelsWidth;
		private Int32 pixelsHeight;
		private Int32 displayFlags;
		private Int32 displayFrequency;
		private Int32 icmMethod;
		private Int32 icmIntent;
		private Int32 mediaType;
		private Int32 ditherType;
		private Int32 reserved1;
		private Int32 reserved2;
		private Int32 panningWidth;
		private Int32 panningHeight;

		public Int32 BitsPerPixel { get { return this.bitsPerPixel; } set { this.bitsPerPixel = value; } }
		public Int16 Collate { get { return this.collate; } set { this.collate = value; } }
		public Int16 Color { get { return this.color; } set { this.color = value; } }
		public Int16 Copies { get { return this.copies; } set { this.copies = value; } }
		public Int16 DefaultSource { get { return this.defaultSource; } set { this.defaultSource = value; } }
		public String DeviceName { get { return this.deviceName; } set { this.deviceName = value; } }
		public Int32 DisplayFlags { get { return this.displayFlags; } set { this.displayFlags = value; } }
		public Int32 DisplayFrequency { get { return this.displayFrequency; } set { this.displayFrequency = value; } }
		public Int32 DitherType { get { return this.ditherType; } set { this.ditherType = value; } }
		public Int16 DriverExtra { get { return this.driverExtra; } set { this.driverExtra = value; } }
		public Int16 DriverVersion { get { return this.driverVersion; } set { this.driverVersion = value; } }
		public Int16 Duplex { get { return this.duplex; } set { this.duplex = value; } }
		public DevModeFields Fields { get { return this.fields; } set { this.fields = value; } }
		public String FormName { get { return this.formName; } set { this.formName = value; } }
		public Int32 IcmIntent { get { return this.icmIntent; } set { this.icmIntent = value; } }
		public Int32 IcmMethod { get { return this.icmMethod; } set { this.icmMethod = value; } }
		public Int16 LogicalPixels { get { return this.logicalPixels; } set { this.logicalPixels = value; } }
		public Int32 MediaType { get { return this.mediaType; } set { this.mediaType = value; } }
		public Int16 Orientation { get { return this.orientation; } set { this.orientation = value; } }
		public Int16 PaperLength { get { return this.paperLength; } set { this.paperLength = value; } }
		public Int16 PaperSize { get { return this.paperSize; } set { this.paperSize = value; } }
		public Int16 PaperWidth { get { return this.paperWidth; } set { this.paperWidth = value; } }
		public Int32 PixelsHeight { get { return this.pixelsHeight; } set { this.pixelsHeight = value; } }
		public Int32 PixelsWidth { get { return this.pixelsWidth; } set { this.pixelsWidth = value; } }
		public Int16 PrintQuality { get { return this.printQuality; } set { this.printQuality = value; } }
		public Int16 Scale { get { return this.scale; } set { this.scale = value; } }
		public Int16 Size { get { return this.size; } set { this.size = value; } }
		public Int16 SpecificationVersion { get { return this.specificationVersion; } set { this.specificationVersion = value; } }
		public Int16 TrueTypeOption { get { return this.trueTypeOption; } set { this.trueTypeOption = value; } }
		public Int16 YResolution { get { return this.yResolution; } set { this.yResolution = value; } }

		/// <summary>
		/// Returns null when Size plus DriverExtra is not positive. Otherwise it returns a
		/// LocalAlloc buffer that the caller must dispose.
		/// </summary>
		public SafeLocalAllocHandle ToDevModePtr(Byte[] devModeExtra)
		{
			if (this.DriverExtra > 0)
			{
				// For example, DriverExtra 100 requires a 100-byte array. A null array or a
				// 99-byte array throws before anything is allocated.
				if (devModeExtra == null || devModeExtra.Length != this.DriverExtra)
				{
					throw new ArgumentException(SR.ErrorInvalidDevModeExtra, "devModeExtra");
				}
			}

			SafeLocalAllocHandle result = null;

			Int32 structSize = this.Size + this.DriverExtra;

			if (structSize > 0)
			{
				// StructureToPtr writes the full marshaled size regardless of Size, so the buffer
				// is never smaller than that. For example, Size 220 with DriverExtra 100 allocates
				// the larger of 320 and the marshaled size.
				result = SafeLocalAllocHandle.Allocate(Math.Max(structSize, Marshal.SizeOf(typeof(DevMode))));

				try
				{
					// A lambda inside a struct cannot capture this, so a local copy is captured
					// instead.
					DevMode thisDevMode = this;

					Misc.AccessSafeHandle(result, (handle) =>
					{
						// Passing false fits a freshly allocated block, which holds no earlier
						// structure whose references need freeing.
						Marshal.StructureToPtr(thisDevMode, handle, false);

						if (thisDevMode.DriverExtra > 0)
						{
							// Extra bytes start at Size, not at the marshaled size; with Size 220
							// and DriverExtra 100 they fill offsets 220 to 319. 64-bit arithmetic
							// keeps the address intact in 64-bit processes.
							Int64 offset = handle.ToInt64() + thisDevMode.Size;
							Marshal.Copy(devModeExtra, 0, new IntPtr(offset), thisDevMode.DriverExtra);
						}
					});
				}
				catch
				{
					// Frees the native block on any failure so the exception does not leak it,
					// then rethrows unchanged.
					if (result != null)
					{
						result.Close();
					}

					throw;
				}
			}

			return result;
		}
	}
}
