using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Globalization;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.Library
{
	/// <summary>
	/// Miscellaneous functions and definitions.
	/// </summary>
	public static class Misc
	{
        #region (pragma warning disable callout) Constants
        #pragma warning disable 1591

        private const int MaxSystemMessageLength = 1024;
        
        #pragma warning restore 1591
        #endregion

        // Delegates .............................................................................

        /// <summary>
        /// Access Safe Handle method.
        /// </summary>
        public delegate void AccessSafeHandleMethod(IntPtr handle);

        // Public Methods ......................................................................... 

        /// <summary>
        /// Calls method with raw Safe Handle, while protecting the Safe Handle from Garbage Collection.
        /// </summary>
        /// <param name="safeHandle"></param>
        /// <param name="accessMethod"></param>
        /// <returns></returns>
        public static bool AccessSafeHandle(SafeHandle safeHandle, AccessSafeHandleMethod accessMethod)
        {
            if (safeHandle == null)
            {
                throw new ArgumentNullException("safeHandle");
            }

            if (accessMethod == null)
            {
                throw new ArgumentNullException("accessMethod");
            }

            var safeHandleAddRefSuccess = false;

            if (safeHandle.IsClosed == false && safeHandle.IsInvalid == false)
            {
                RuntimeHelpers.PrepareConstrainedRegions();

                try
                {
                    safeHandle.DangerousAddRef(ref safeHandleAddRefSuccess);

                    if (safeHandleAddRefSuccess)
                    {
                        accessMethod.Invoke(safeHandle.DangerousGetHandle());
                    }
                }
                finally
                {
                    if (safeHandleAddRefSuccess)
                    {
                        safeHandle.DangerousRelease();
                    }
                }
            }

            return safeHandleAddRefSuccess;
        }

        /// <summary>
        /// Copies the entries of a .NET Managed collection into an Array.
        /// </summary>
        /// <typeparam name="TArray"></typeparam>
        /// <param name="collection"></param>
        /// <returns></returns>
		public static TArray[] CollectionToArray<TArray>(ICollection<TArray> collection)
		{
			if (collection == null)
			{
				return new TArray[0];
			}
			
            var arrayObject = new TArray[collection.Count];
			collection.CopyTo(arrayObject, 0);
			return arrayObject;
		}
		
        /// <summary>
        /// Compares two byte arrays item by item.
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool CompareByteArrays(byte[] lhs, byte[] rhs)
		{
			if (lhs == rhs)
			{
				return true;
			}
            else if (lhs == null || rhs == null)
            {
                return false;
            }
            else if (lhs.Length != rhs.Length)
            {
                return false;
            }

			for (var index = 0; index < lhs.Length; index++)
			{
				if (lhs[index] != rhs[index])
				{
					return false;
				}
			}
			
            return true;
		}

        /// <summary>
        /// Returns error message for the last operating system error that occurred for a Win32 system call.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static string GetLastWin32ErrorMessage()
        {
            return GetWin32SystemMessage(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Returns error message and code for the last operating system error that occurred for a Win32 system call.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Validated at code-level but not by analysis tool.")]
        public static string GetLastWin32ErrorMessageWithCode()
        {
            var messageId = Marshal.GetLastWin32Error();
            return string.Format(CultureInfo.InvariantCulture, Properties.SR.Win32ErrorMessageWithCode, messageId, GetWin32SystemMessage(messageId));
        }
        
        /// <summary>
        /// Returns error message text corresponding with specified Win32 error message ID.
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode=true)]
        public static string GetWin32SystemMessage(int messageId)
        {
            var messageBuffer = new StringBuilder(Misc.MaxSystemMessageLength);

            if (NativeMethods.FormatMessage(
                NativeMethods.FormatMessageOptions.FormatMessageIgnoreInserts | 
                    NativeMethods.FormatMessageOptions.FormatMessageFromSystem |
                    NativeMethods.FormatMessageOptions.FormatMessageMaxWidthMask, 
                IntPtr.Zero, 
                (uint) messageId, 
                0, 
                messageBuffer, 
                (uint) messageBuffer.Capacity, 
                IntPtr.Zero) == 0)
            {
                Log.ReportError("[Misc.GetWin32SystemMessage] Failed to format message id '{0}'. Win32 error code = {1}.", messageId, Marshal.GetLastWin32Error());
            }

			return messageBuffer.ToString().Trim();
        }

        /// <summary>
        /// Returns Win32 system message, with message ID included.
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        public static string GetWin32SystemMessageWithId(int messageId)
        {
            return "(MessageId = " + messageId.ToString() + ") " + GetWin32SystemMessage(messageId);
        }

        /// <summary>
        /// Utility function to change the server name and/or port of a URL,
        /// while preserving the path AND the query string components.
        /// </summary>
        /// <param name="url">the uri of the web service.</param>
        /// <param name="newServerName"></param>
        /// <param name="newServerPort"></param>
        /// <returns>the url with the specified replacements.</returns>
        /// <exception cref="ArgumentNullException">url is null.</exception>
        public static Uri ReplaceUrlServerDetails(string url, string newServerName, int newServerPort)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            return ReplaceUrlServerDetails(new Uri(url), newServerName, newServerPort, false);
        }

        /// <summary>
        /// Utility function to change the server name and/or port of a URL,
        /// while preserving the path AND the query string components.
        /// </summary>
        /// <param name="url">the uri of the web service.</param>
        /// <param name="newServerName"></param>
        /// <param name="newServerPort"></param>
        /// <returns>the url with the specified replacements.</returns>
        /// <exception cref="ArgumentNullException">url is null.</exception>
        public static Uri ReplaceUrlServerDetails(Uri url, string newServerName, int newServerPort)
        {
            return ReplaceUrlServerDetails(url, newServerName, newServerPort, false);
        }

        /// <summary>
        /// Utility function to change the server name and/or port of a URL,
        /// while preserving the path AND the query string components.
        /// </summary>
        /// <param name="url">the uri of the web service.</param>
        /// <param name="newServerName"></param>
        /// <param name="newServerPort"></param>
        /// <param name="forceSsl"></param>
        /// <returns>the url with the specified replacements.</returns>
        /// <exception cref="ArgumentNullException">url is null.</exception>
        public static Uri ReplaceUrlServerDetails(string url, string newServerName, int newServerPort, bool forceSsl)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            return ReplaceUrlServerDetails(new Uri(url), newServerName, newServerPort, forceSsl);
        }

        /// <summary>
        /// Utility function to change the server name and/or port of a URL,
        /// while preserving the path AND the query string components.
        /// </summary>
        /// <param name="url">the uri of the web service.</param>
        /// <param name="newServerName"></param>
        /// <param name="newServerPort"></param>
        /// <param name="forceSsl"></param>
        /// <returns>the url with the specified replacements.</returns>
        /// <exception cref="ArgumentNullException">url is null.</exception>
        public static Uri ReplaceUrlServerDetails(Uri url, string newServerName, int newServerPort, bool forceSsl)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            var builder = new UriBuilder(forceSsl ? Uri.UriSchemeHttps : url.Scheme, newServerName, newServerPort, url.AbsolutePath, url.Query);

            return builder.Uri;
        }

        /// <summary>
        /// Copies entire contents of one Stream object to another.
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="outStream"></param>
        /// <returns>Total bytes copied.</returns>
		public static long StreamCopy(Stream inStream, Stream outStream)
		{
			return StreamCopy(inStream, outStream, Int64.MaxValue);
		}
		
        /// <summary>
        /// Copies specified number of bytes from one Stream object to another.
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="outStream"></param>
        /// <param name="count">Maximum number of bytes to copy.</param>
        /// <returns>Total bytes copied.</returns>
        public static long StreamCopy(Stream inStream, Stream outStream, long count)
		{
            if (inStream == null)
            {
                throw new ArgumentNullException("inStream");
            }

            if (outStream == null)
            {
                throw new ArgumentNullException("outStream");
            }

			long bytesCopied = 0;
			var data = new byte[16 * 1024];
			int bytesRead;
			
			while (count > 0 && (bytesRead = inStream.Read(data, 0, (int) Math.Min(16 * 1024, count))) > 0)
			{
				outStream.Write(data, 0, bytesRead);
				bytesCopied += bytesRead;
				count -= bytesRead;
			}
			
            outStream.Flush();
			return bytesCopied;
		}
		
        /// <summary>
        /// Converts a string to Proper format.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string StringToProper(string str)
        {
            return StringToProper(str, Thread.CurrentThread.CurrentCulture);
        }
		
        /// <summary>
        /// Converts a string to Proper format.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="cultureInfo">Culture to use to shape the string.</param>
        /// <returns></returns>
        public static string StringToProper(string str, CultureInfo cultureInfo)
		{
            if (cultureInfo == null)
            {
                throw new ArgumentNullException("cultureInfo");
            }

            return cultureInfo.TextInfo.ToTitleCase(str);
		}
		
        /// <summary>
        /// Converts an xsd:boolean string to a Boolean.
        /// </summary>
        /// <param name="value">String to convert.</param>
        /// <param name="formatProvider"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">value is null.</exception>
        /// <exception cref="FormatException">value is not formatted correctly.</exception>
        public static bool XsdBooleanStringToBool(string value, IFormatProvider formatProvider)
        {
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			try
			{
				return Convert.ToBoolean(value, formatProvider);
			}
			catch (FormatException)
			{
			}
			
            try
			{
				var number = Convert.ToByte(value, formatProvider);

				if (number <= 1)
				{
					return number == 1;
				}
			}
			catch (OverflowException)
			{
			}
			catch (FormatException)
			{
			}
			
            throw new FormatException(Properties.SR.ValueMustBeBoolean);
		}
	}
}
