/*
 * Owns an open printer handle so that disposal or finalization closes it with ClosePrinter.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
	public class SafePrinterHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		#region Construction

		public SafePrinterHandle()
			: base(true)
		{
		}

		public SafePrinterHandle(IntPtr existing)
			: base(true)
		{
			this.SetHandle(existing);
		}

		#endregion

		#region Implementation

		#region Overrides

		protected override Boolean ReleaseHandle()
		{
			// The handle is marked invalid only when ClosePrinter reports success.
			Boolean success = NativeMethods.ClosePrinter(this.handle);
			if (success) this.SetHandleAsInvalid();

			return success;
		}

		#endregion

		#endregion
	}
}
