/*
 * Copies a DRIVER_INFO_3 structure out of a native buffer once, in the constructor, and exposes
 * three of its file paths. The properties read only that copy, so the buffer is not touched after
 * construction.
 */
using System.Runtime.InteropServices;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary> The files of a printer driver, read from the DRIVER_INFO_3 that GetPrinterDriver returns. </summary>
    public class DriverInformation
    {
        private NativeMethods.DRIVER_INFO_3 driverInfo;

        internal DriverInformation(SafeLocalAllocHandle driverInfoBuffer)
        {
            // When the handle cannot be accessed, the constructor throws rather than leaving the
            // structure empty.
            if (!Misc.AccessSafeHandle(driverInfoBuffer, (handle) => driverInfo = (NativeMethods.DRIVER_INFO_3)Marshal.PtrToStructure(handle, typeof(NativeMethods.DRIVER_INFO_3))))
            {
                throw new PSException(SR.CouldNotAccessDriverInformationBuffer);
            }
        }

        public string DriverPath
        {
            get { return driverInfo.pDriverPath; }
        }

        public string DataFile
        {
            get { return driverInfo.pDataFile; }
        }

        public string ConfigFile
        {
            get { return driverInfo.pConfigFile; }
        }
    }
}
