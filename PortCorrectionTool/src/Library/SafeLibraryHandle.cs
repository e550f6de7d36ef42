/*
 * Wraps a loaded module handle so that disposal or finalization unloads it with FreeLibrary.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
	/// <summary>A SafeHandle wrapper around the return code from LoadLibrary.</summary>
	public class SafeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public SafeLibraryHandle()
			: base(true)
		{
		}

		protected override Boolean ReleaseHandle()
		{
			// If FreeLibrary reports failure, the handle is not marked invalid.
			Boolean success = NativeMethods.FreeLibrary(this.handle);
			if (success) this.SetHandleAsInvalid();

			return success;
		}
	}
}
