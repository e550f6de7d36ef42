using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Runtime.CompilerServices;

namespace ElteLix.Library
{
    public static class Misc
    {
        private const int MaxSystemMessageLength = 1024;
        /// <summary>
        /// Runs the callback on the raw handle while a reference is held, so the handle cannot be
        /// released during the call. Returns false if the handle was already closed or invalid.
        /// </summary>
        public static bool AccessSafeHandle(SafeHandle safeHandle, AccessSafeHandleMethod accessMethod )
        {
            if (safeHandle == null)
                throw new ArgumentNullException("safeHandle");
            if (accessMethod == null)
                throw new ArgumentNullException("accessMethod");
            bool actionPerformed = false;
            if (!safeHandle.IsClosed && !safeHandle.IsInvalid)
            {
                // Prepares the finally block ahead of time so the release still runs under thread
                // aborts or low memory.
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    safeHandle.DangerousAddRef(ref actionPerformed);
                    if (actionPerformed)
                    {
                        accessMethod(safeHandle.DangerousGetHandle());
                    }
                }
                finally
                {
                    // The flag is set by DangerousAddRef itself, so the handle is released only if
                    // the reference was actually taken.
                    if (actionPerformed)
                    {
                        safeHandle.DangerousRelease();
                    }
                }
            }
            return actionPerformed;
        }
        public static TArray[] CollectionToArray<TArray>(ICollection<TArray> collection)
        {
            // A null collection gives an empty array rather than an exception.
            if (collection == null)
                return new TArray[] { };
            TArray[] array = new TArray[collection.Count];
            collection.CopyTo(array, 0);
            return array;
        }
        public static bool CompareByteArrays(byte[] lhs, byte[] rhs)
        {
            // Two null arrays, or the same array passed twice, compare equal.
            if (lhs == rhs)
                return true;
            if (lhs == null || rhs == null)
                return false;
            if (lhs.Length != rhs.Length)
                return false;
            // Returns at the first difference, so the running time depends on where the arrays
            // differ.
            for (int i = 0; i < lhs.Length; ++i)
            {
                if (lhs[i] != rhs[i])
                    return false;
            }
            return true;
        }
        public static string GetLastWin32ErrorMessage()
        {
            // Only meaningful straight after a P/Invoke declared with SetLastError; any call in
            // between may overwrite the code.
            return GetWin32SystemMessage(Marshal.GetLastWin32Error());
        }
        public static string GetLastWin32ErrorMessageWithCode()
        {
            int errorCode = Marshal.GetLastWin32Error();
            return String.Format(CultureInfo.InvariantCulture,
                Properties.SR.Win32ErrorMessageWithCode, errorCode, GetWin32SystemMessage(errorCode));
        }

        /// <summary>
        /// Win32ErrorMessage returns the description of the given error.
        /// </summary>
        /// <param name="messageId">As returned by GetLastWin32Error.</param>
        /// <returns>The description of the given error</returns>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public static string GetWin32SystemMessage(int messageId)
        {
            // The buffer capacity is passed as the size limit, so longer system texts come back
            // cut short.
            StringBuilder buffer = new StringBuilder(MaxSystemMessageLength);
            // Sec: NativeMethods_FormatMessage is marked with SuppressUnmanagedCodeAccess and as such
            // we need to either add a demand or ensure that the string is not injected in later.
            // Since we (may) use this for in-app code, we have the demand.
            uint formatMessageResult = NativeMethods.FormatMessage(
                NativeMethods.FormatMessageOptions.FormatMessageIgnoreInserts
                | NativeMethods.FormatMessageOptions.FormatMessageFromSystem | NativeMethods.FormatMessageOptions.FormatMessageMaxWidthMask,
                IntPtr.Zero, (uint)messageId, 0, buffer, (uint)buffer.Capacity, IntPtr.Zero);
            // On failure the error is logged and whatever the buffer holds, normally an empty
            // string, is returned.
            if (formatMessageResult == 0)
            {
                Log.ReportError(
                    "[Misc.GetWin32SystemMessage] Failed to format message id '{0}'. Win32 error code = {1}.",
                    messageId, Marshal.GetLastWin32Error());
            }
            // Trim removes the line break that system messages usually end with.
            return buffer.ToString().Trim();
        }

        /// <summary>
        /// As GetWin32SystemMessage, but prepend the value with the value of the messageId.
        /// </summary>
        /// <param name="messageId">As for GetWin32SystemMessage.</param>
        /// <returns></returns>
        public static string GetWin32SystemMessageWithId(int messageId)
        {
            return "(MessageId = " + messageId.ToString() + ") " + GetWin32SystemMessage(messageId);
        }

        /// <summary>
        /// Modifies the supplied URL so that it points to the specified server and port, keeping any additional non-host
        /// details intact.
        /// </summary>
        /// <param name="url">The URL to modify.</param>
        /// <param name="newServerName">The name of the new server.</param>
        /// <param name="newServerPort">The port on which to contact the new server.</param>
        /// <returns>The modified URL.</returns>
        public static System.Uri ReplaceUrlServerDetails(string url, string newServerName, int newServerPort)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            return ReplaceUrlServerDetails(new Uri(url), newServerName, newServerPort, false);
        }

        /// <summary>
        /// Modifies the supplied URL so that it points to the specified server and port, keeping any additional non-host
        /// details intact.
        /// </summary>
        /// <param name="url">The URL to modify.</param>
        /// <param name="newServerName">The name of the new server.</param>
        /// <param name="newServerPort">The port on which to contact the new server.</param>
        /// <returns>The modified URL.</returns>
        public static System.Uri ReplaceUrlServerDetails(System.Uri url, string newServerName, int newServerPort)
        {
            return ReplaceUrlServerDetails(url, newServerName, newServerPort, false);
        }

        /// <summary>
        /// Modifies the supplied URL so that it points to the specified server and port, keeping any additional non-host
        /// details intact.
        /// </summary>
        /// <param name="url">The URL to modify.</param>
        /// <param name="newServerName">The name of the new server.</param>
        /// <param name="newServerPort">The port on which to contact the new server.</param>
        /// <param name="forceSsl">Whether to force the URL to be over SSL (HTTPS).</param>
        /// <returns>The modified URL.</returns>
        public static System.Uri ReplaceUrlServerDetails(string url, string newServerName, int newServerPort, bool forceSsl)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            return ReplaceUrlServerDetails(new Uri(url), newServerName, newServerPort, forceSsl);
        }

        /// <summary>
        /// Modifies the supplied URL so that it points to the specified server and port, keeping any additional non-host
        /// details intact.
        /// </summary>
        /// <param name="url">The URL to modify.</param>
        /// <param name="newServerName">The name of the new server.</param>
        /// <param name="newServerPort">The port on which to contact the new server.</param>
        /// <param name="forceSsl">Whether to force the URL to be over SSL (HTTPS).</param>
        /// <returns>The modified URL.</returns>
        public static System.Uri ReplaceUrlServerDetails(System.Uri url, string newServerName, int newServerPort, bool forceSsl)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            // Keeps the path and query but drops user info and fragment. forceSsl changes only the
            // scheme and leaves the given port, so both must be chosen together.
            UriBuilder uriBuilder = new UriBuilder( 
                forceSsl ? Uri.UriSchemeHttps : url.Scheme, newServerName, newServerPort, url.AbsolutePath, url.Query);
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Copies a stream to another stream.
        /// </summary>
        /// <param name="inStream">The source stream to copy from.</param>
        /// <param name="outStream">The destation stream to copy to.</param>
        /// <returns>The number of bytes copied.</returns>
        public static long StreamCopy(Stream inStream, Stream outStream)
        {
            return StreamCopy(inStream, outStream, Int64.MaxValue);
        }
        /// <summary>
        /// Copies a stream to another stream.
        /// </summary>
        /// <param name="inStream">The source stream to copy from.</param>
        /// <param name="outStream">The destation stream to copy to.</param>
        /// <param name="count">The maximum number of bytes to copy.</param>
        /// <returns>The number of bytes copied.</returns>
        public static long StreamCopy(Stream inStream, Stream outStream, long count)
        {
            if (inStream == null)
                throw new ArgumentNullException("inStream");
            if (outStream == null)
                throw new ArgumentNullException("outStream");

            long totalBytesRead = 0;
            const int bufferSize = 0x4000;
            byte[] buffer = new byte[bufferSize];
            int bytesRead;

            // Each read asks for at most the smaller of 16 KB and the bytes left; for example, a
            // count of 20,000 copies 16,384 bytes, then 3,616. The copy ends early at end of
            // stream.
            while ((count > 0) && ((bytesRead = inStream.Read(buffer, 0, (int)Math.Min(bufferSize, count))) > 0))
            {
                outStream.Write(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                count -= bytesRead;
            }
            // The output is flushed even when nothing was copied.
            outStream.Flush();
            return totalBytesRead;
        }
        public static string StringToProper(string str)
        {
            return StringToProper(str, Thread.CurrentThread.CurrentCulture);
        }
        public static string StringToProper(string str, CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
                throw new ArgumentNullException("cultureInfo");
            // ToTitleCase leaves words written entirely in capitals unchanged.
            return cultureInfo.TextInfo.ToTitleCase(str);
        }

        /// <summary>
        /// Convert a string to a boolean per XSD boolean rules.
        /// </summary>
        /// <param name="value">String value to convert to boolean. Cannot be null.</param>
        /// <param name="formatProvider">Format provider.</param>
        /// <returns></returns>
        public static bool XsdBooleanStringToBool(string value, IFormatProvider formatProvider)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // XSD booleans also include the 'true', 'false', '0' and '1', all case insensitive variants of these.
            try
            {
                // If we're able to convert to a boolean, we're done
                return Convert.ToBoolean(value, formatProvider);
            }
            catch (FormatException) { }
            // Accepts "0" and "1", and also anything Convert.ToByte reads as 0 or 1, such as " 1"
            // or "01". Numbers from 2 to 255 fall through, and values outside the byte range
            // overflow, ending in the FormatException below.
            try
            {
                // If no luck with Convert.ToBoolean, just try parsing into a byte and checking its value
                byte num = Convert.ToByte(value, formatProvider);
                // Only 0 and 1 result in a valid boolean
                if (num <= 1)
                {
                    return num == 1;
                }
            }
            catch (OverflowException) { }
            catch (FormatException) { }
            throw new FormatException(ElteLix.Library.Properties.SR.ValueMustBeBoolean);
        }

        //------------------------------------------------------------------------
        // PUBLIC DELEGATE TYPES
        //------------------------------------------------------------------------

        public delegate void AccessSafeHandleMethod(IntPtr handle);
    }
}
