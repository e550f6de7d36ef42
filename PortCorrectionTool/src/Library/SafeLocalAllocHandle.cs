/*
 * Wraps LocalAlloc memory so that disposal or finalization frees it with LocalFree.
 * DevMode.ToDevModePtr uses it for its marshaled buffer.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
	/// <summary>A SafeHandle wrapper around the return code from LocalAlloc.</summary>
	public class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		#region Construction

		public SafeLocalAllocHandle()
			: base(true)
		{
		}

		public SafeLocalAllocHandle(IntPtr existing)
			: base(true)
		{
			this.SetHandle(existing);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// LMEM_FIXED is the default, so the returned handle value is itself a directly usable
		/// pointer to the memory.
		/// </summary>
		public static SafeLocalAllocHandle Allocate(Int32 numBytes, LocalAllocFlags flags = LocalAllocFlags.LMEM_FIXED)
		{
			return NativeMethods.LocalAlloc((UInt32)flags, new IntPtr(numBytes));
		}

		#endregion

		#region Implementation

		#region Overrides

		protected override Boolean ReleaseHandle()
		{
			// LocalFree returns null on success; any other value means the block was not freed.
			Boolean success = (IntPtr.Zero == NativeMethods.LocalFree(this.handle));
			if (success) this.SetHandleAsInvalid();

			return success;
		}

		#endregion

		#endregion
	}
}
