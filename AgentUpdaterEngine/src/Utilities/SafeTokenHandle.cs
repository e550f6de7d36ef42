/*
 * Wraps a Windows token handle so that release closes it through CloseHandle; zero and -1 count as
 * invalid and are never closed.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Utilities
{
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Lets the marshaller create instances for out parameters such as those of
        /// DuplicateTokenEx and WTSQueryUserToken.
        /// </summary>
        private SafeTokenHandle() : base(true)
        {
        }

        internal SafeTokenHandle(IntPtr handle) : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeTokenHandle InvalidHandle => new SafeTokenHandle(IntPtr.Zero);

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }
    }
}
