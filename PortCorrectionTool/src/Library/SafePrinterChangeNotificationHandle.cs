using System;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
	/// <summary>
	/// Only -1 counts as invalid here, matching the INVALID_HANDLE_VALUE failure value of
	/// FindFirstPrinterChangeNotification.
	/// </summary>
	public class SafePrinterChangeNotificationHandle : SafeHandleMinusOneIsInvalid
	{
		#region Construction

		public SafePrinterChangeNotificationHandle()
			: base(true)
		{
		}

		public SafePrinterChangeNotificationHandle(IntPtr existing)
			: base(true)
		{
			this.SetHandle(existing);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The returned WaitHandle does not own the native handle; this object must stay open for
		/// as long as the wait handle is used.
		/// </summary>
		public WaitHandle ToWaitHandle()
		{
			return new PrinterChangeWaitHandle(this);
		}

		#endregion

		#region Overrides

		protected override Boolean ReleaseHandle()
		{
			Boolean success = NativeMethods.FindClosePrinterChangeNotification(this.handle);
			if (success) this.SetHandleAsInvalid();

			return success;
		}

		#endregion

		#region Conversions

		public static explicit operator WaitHandle(SafePrinterChangeNotificationHandle changeHandle)
		{
			if (changeHandle == null)
				throw new ArgumentNullException("changeHandle");

			return changeHandle.ToWaitHandle();
		}

		#endregion
	}

	/// <summary>Provides a .NET WaitHandle interface permitting use of a printer notification handle.</summary>
	public class PrinterChangeWaitHandle : WaitHandle
	{
		/// <summary>Initializes a new instance of the <see cref="PrinterChangeWaitHandle" /> wrapping the specified handle.</summary>
		/// <param name="changeHandle">The SafePrinterChangeNotificationHandle to wrap.</param>
		/// <remarks>This constructor is used by the SafePrinterChangeNotificationHandle.ToWaitHandle method; you should not need to call this from code of your own.</remarks>
		public PrinterChangeWaitHandle(SafePrinterChangeNotificationHandle changeHandle)
		{
			if (changeHandle == null)
				throw new ArgumentNullException("changeHandle");

			Misc.AccessSafeHandle(changeHandle, (handle) =>
			{
				// ownsHandle false leaves closing to the SafePrinterChangeNotificationHandle, so
				// disposing the WaitHandle never releases the handle twice.
				this.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, false);
			});
		}
	}
}
