using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// An open XcvPort handle on a printer port: asks its port monitor for data by name and sends
    /// it commands (XcvData).
    /// </summary>
    public class XcvPrinterPort : IDisposable
    {
        private SafePrinterHandle xcvHandle;

        public XcvPrinterPort(string serverName, string portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                throw new ArgumentException(SR.ErrorXcvPrinterPortNotInitialized);
            }
            // "\\server\,XcvPort name" for a remote server, ",XcvPort name" for this machine.
            var server = string.IsNullOrEmpty(serverName) ? string.Empty : @"\\" + serverName.Trim('\\') + @"\";
            xcvHandle = PrinterInformation.OpenPrinter(server + ",XcvPort " + portName, NativeMethods.OpenPrinterAccessMask.SERVER_ACCESS_ADMINISTER);
        }

        /// <summary>
        /// Fills data with the monitor's answer to dataName; data is cut to the size returned.
        /// </summary>
        public void RequestData(string dataName, ref byte[] data)
        {
            int bytesReturned = Call(dataName, null, data);
            if (bytesReturned < data.Length)
            {
                Array.Resize(ref data, bytesReturned);
            }
        }

        /// <summary> A request whose answer is a 32-bit BOOL. </summary>
        public bool RequestDataAsBool(string dataName)
        {
            var data = new byte[4];
            RequestData(dataName, ref data);
            if (data.Length == 0)
            {
                throw new PSException(SR.ErrorXcvNoOutputDataReturned);
            }
            if (data.Length != 4)
            {
                throw new PSException(SR.ErrorXcvOutputDataWrongFormat);
            }
            return BitConverter.ToInt32(data, 0) != 0;
        }

        /// <summary> Sends a command with a string argument (UTF-16, null-terminated). </summary>
        public void SendData(string dataName, string data)
        {
            Call(dataName, Encoding.Unicode.GetBytes(data + "\0"), null);
        }

        private int Call(string dataName, byte[] input, byte[] output)
        {
            if (xcvHandle == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            int bytesNeeded, status;
            if (!NativeMethods.XcvData(xcvHandle, dataName, input, input == null ? 0 : input.Length, output, output == null ? 0 : output.Length, out bytesNeeded, out status))
            {
                throw new PSException(string.Format(CultureInfo.CurrentCulture, SR.ErrorXcvData, new Win32Exception(Marshal.GetLastWin32Error()).Message));
            }
            // The call itself succeeds while the monitor reports its own Win32 status.
            if (status != 0)
            {
                throw new PSException(string.Format(CultureInfo.CurrentCulture, SR.ErrorXcvData, new Win32Exception(status).Message));
            }
            return bytesNeeded;
        }

        public void Dispose()
        {
            if (xcvHandle != null)
            {
                xcvHandle.Dispose();
                xcvHandle = null;
            }
        }
    }
}
