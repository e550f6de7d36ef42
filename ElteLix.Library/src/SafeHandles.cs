using System;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
    /// <summary>
    /// Safe handle for local memory allocations.
    /// </summary>
    public class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeLocalAllocHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeLocalAllocHandle(IntPtr existing)
            : base(true)
        {
            SetHandle(existing);
        }

        /// <summary>
        /// Allocate a local buffer.
        /// </summary>
        public static SafeLocalAllocHandle Allocate(int numBytes, LocalAllocFlags flags = LocalAllocFlags.LMEM_FIXED)
        {
            return NativeMethods.LocalAlloc((uint)flags, (System.IntPtr)numBytes);
        }

        /// <summary>
        /// Overiden method to release the handle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            bool released = NativeMethods.LocalFree(base.handle) == IntPtr.Zero;
            if (released)
            {
                SetHandleAsInvalid();
            }

            return released;
        }
    }

    /// <summary>
    /// 'Safe' conversions for values that may not be parseable.
    /// </summary>
    public sealed class SafeConvert
    {
        private SafeConvert()
        {
        }

        /// <summary>
        /// Convert a string to a boolean; false if it cannot be parsed.
        /// </summary>
        public static bool ToBoolean(string value)
        {
            bool retVal;
            bool.TryParse(value, out retVal);
            return retVal;
        }
    }

    /// <summary>
    /// Safe handle for printers.
    /// </summary>
    public class SafePrinterHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SafePrinterHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafePrinterHandle(IntPtr existing)
            : base(true)
        {
            SetHandle(existing);
        }

        /// <summary>
        /// Override to release the handle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            bool released = NativeMethods.ClosePrinter(base.handle);
            if (released)
            {
                SetHandleAsInvalid();
            }

            return released;
        }
    }

    /// <summary>
    /// Safe service control manager handle.
    /// </summary>
    public class SafeServiceControlManagerHandle : SafeServiceHandle
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeServiceControlManagerHandle()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeServiceControlManagerHandle(IntPtr existing)
            : base(existing)
        {
        }
    }

    /// <summary>
    /// Safe service handle.
    /// </summary>
    public class SafeServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeServiceHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeServiceHandle(IntPtr existing)
            : base(true)
        {
            SetHandle(existing);
        }

        /// <summary>
        /// Override to release the handle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            bool released = NativeMethods.CloseServiceHandle(base.handle);
            if (released)
            {
                SetHandleAsInvalid();
            }

            return released;
        }
    }

    /// <summary>
    /// Safe token handle.
    /// </summary>
    public class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeTokenHandle() : base(true)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SafeTokenHandle(IntPtr existing)
            : base(true)
        {
            SetHandle(existing);
        }

        /// <summary>
        /// Override to release the handle.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            bool released = NativeMethods.CloseHandle(base.handle);
            if (released)
            {
                SetHandleAsInvalid();
            }

            return released;
        }
    }
}
