/*
 * Wraps a GlobalAlloc memory block so that disposal or finalization frees it with GlobalFree. Lock
 * hands out a separate handle whose release unlocks the block again.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
	public class SafeGlobalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		#region Construction

		public SafeGlobalAllocHandle()
			: base(true)
		{
		}

		public SafeGlobalAllocHandle(IntPtr existing)
			: base(true)
		{
			this.SetHandle(existing);
		}

		#endregion

		#region Public methods

		public static SafeGlobalAllocHandle Allocate(Int32 numBytes)
		{
			// Zero-initialized memory is the default, so unused bytes read as zero.
			return Allocate(numBytes, GlobalAllocMode.ZeroInit);
		}

		public static SafeGlobalAllocHandle Allocate(Int32 numBytes, GlobalAllocMode mode)
		{
			return NativeMethods.GlobalAlloc((UInt32)mode, new IntPtr(numBytes));
		}

		public SafeGlobalLockHandle Lock()
		{
			return NativeMethods.GlobalLock(this);
		}

		#endregion

		#region Implementation

		#region Overrides

		protected override Boolean ReleaseHandle()
		{
			// GlobalFree returns null on success, so any other return value counts as failure and
			// the handle stays marked valid.
			Boolean success = (IntPtr.Zero == NativeMethods.GlobalFree(this.handle));
			if (success) this.SetHandleAsInvalid();

			return success;
		}

		#endregion

		#endregion
	}
}
