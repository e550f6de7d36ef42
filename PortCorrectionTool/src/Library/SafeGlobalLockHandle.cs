/*
 * Holds a pointer returned by GlobalLock and undoes that lock with GlobalUnlock when released.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
	public class SafeGlobalLockHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		#region Construction

		public SafeGlobalLockHandle()
			: base(true)
		{
		}

		public SafeGlobalLockHandle(IntPtr existing)
			: base(true)
		{
			this.SetHandle(existing);
		}

		#endregion

		#region Overrides

		protected override Boolean ReleaseHandle()
		{
			Boolean success;

			// GlobalUnlock also returns false when the lock count drops to zero. That case leaves
			// last error zero, so it counts as success.
			if (!NativeMethods.GlobalUnlock(this.handle))
			{
				success = (Marshal.GetLastWin32Error() == 0);
			}
			else
			{
				success = true;
			}

			if (success)
				this.SetHandleAsInvalid();

			return success;
		}

		#endregion
	}
}
