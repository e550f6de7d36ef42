/*
 * Declares the Win32 functions, flags and record layouts used for printers, ports, drivers,
 * printer data, reparse points, memory blocks, system messages and OS version checks. Most spooler
 * queries share one pattern: a first call reports the byte count in pcbNeeded, a LocalAlloc buffer
 * of that size receives the records, and MovePointer steps from one record to the next before
 * Marshal reads it. Handles come back as safe handle types so they are closed on dispose, while
 * the close and free functions taking IntPtr suit code that already holds a raw handle.
 * PrinterSettingsToDevModePtr ties a DEVMODE allocation to its lock so one dispose releases both.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ElteLix.Library
{
    /// <summary>
    /// Win32 declarations (winspool, kernel32, advapi32) shared by the printer, junction point,
    /// handle and message helpers of this library and by the programs that use it.
    /// </summary>
    public static partial class NativeMethods
    {
        /// <summary>
        /// Unsigned codes compare with the uint results of GetPrinterDataEx, EnumPrinterKey and the
        /// other printer-data calls, which report status in their return value; ErrorMoreData is
        /// what they give when the buffer is too small.
        /// </summary>
        public const uint ErrorSuccess = 0;
        public const uint ErrorFileNotFound = 2;
        public const uint ErrorMoreData = 234;
        /// <summary>
        /// Signed copies suit Marshal.GetLastWin32Error, which returns int.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Values for junction work done through CreateFile and DeviceIoControl.
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// Control codes passed as dwIoControlCode to DeviceIoControl on a handle opened with
            /// OpenReparsePoint and BackupSemantics.
            /// </summary>
            public const uint FSCTL_SET_REPARSE_POINT = 0x000900A4;
            public const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
            public const uint FSCTL_DELETE_REPARSE_POINT = 0x000900AC;
            /// <summary>
            /// Written into REPARSE_DATA_BUFFER.ReparseTag; a buffer read back with a different tag
            /// is not a mount point.
            /// </summary>
            public const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
            /// <summary>
            /// Last-error value when FSCTL_GET_REPARSE_POINT is used on an ordinary file or folder.
            /// </summary>
            public const int ERROR_NOT_A_REPARSE_POINT = 4390;
            public const int ERROR_SUCCESS = 0;
            /// <summary>
            /// Prepended to the target path to form the substitute name stored in a mount point, so
            /// C:\target is stored as \??\C:\target.
            /// </summary>
            public const string NtPathPrefix = @"\??\";
            /// <summary>
            /// Bytes per UTF-16 unit, for turning string lengths into the byte offsets and lengths
            /// REPARSE_DATA_BUFFER holds: a 10-character name takes 20 bytes.
            /// </summary>
            public const int sizeof_wchar_t = 2;
        }

        #region Enums

        /// <summary>
        /// The composite members already include PRINTER_ACCESS_USE and the admin bits, and
        /// PRINTER_ALL_ACCESS covers every bit PRINTER_READ sets.
        /// </summary>
        [Flags]
        public enum OpenPrinterAccessMask : uint
        {
            SERVER_ACCESS_ADMINISTER = 0x00000001,
            SERVER_ACCESS_ENUMERATE = 0x00000002,
            PRINTER_ACCESS_ADMINISTER = 0x00000004,
            PRINTER_ACCESS_USE = 0x00000008,
            PRINTER_READ = 0x00020000 | PRINTER_ACCESS_USE,
            PRINTER_ALL_ACCESS = 0x000F0000 | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE,
            SERVER_ALL_ACCESS = 0x000F0000 | SERVER_ACCESS_ADMINISTER | SERVER_ACCESS_ENUMERATE,
        }

        /// <summary>
        /// None lets SetPrinter apply a PRINTER_INFO record without issuing any command.
        /// </summary>
        public enum PrinterCommand : uint
        {
            None = 0,
            PRINTER_CONTROL_PAUSE = 1,
            PRINTER_CONTROL_RESUME = 2,
            PRINTER_CONTROL_PURGE = 3,
            PRINTER_CONTROL_SET_STATUS = 4,
        }

        /// <summary>
        /// Passed as EnumPrinters flags; LOCAL and CONNECTIONS can be combined to list local and
        /// connected printers in one call.
        /// </summary>
        [Flags]
        public enum PrinterEnumFlags : uint
        {
            PRINTER_ENUM_LOCAL = 0x00000002,
            PRINTER_ENUM_CONNECTIONS = 0x00000004,
            PRINTER_ENUM_NAME = 0x00000008,
        }

        /// <summary>
        /// Bits of PORT_INFO_2.fPortType, tested with a bitwise AND.
        /// </summary>
        [Flags]
        public enum PortType : uint
        {
            PORT_TYPE_WRITE = 0x0001,
            PORT_TYPE_READ = 0x0002,
            PORT_TYPE_REDIRECTED = 0x0004,
            PORT_TYPE_NET_ATTACHED = 0x0008,
        }

        /// <summary>
        /// dwProtocol value in PORT_DATA_1, choosing raw TCP or LPR for the port.
        /// </summary>
        public enum PortProtocol : uint
        {
            PROTOCOL_RAWTCP_TYPE = 1,
            PROTOCOL_LPR_TYPE = 2,
        }

        /// <summary>
        /// DeviceCapabilities with DC_COLORDEVICE needs no output buffer and returns 1 for a color
        /// printer, 0 otherwise.
        /// </summary>
        public enum DeviceCapability : ushort
        {
            DC_COLORDEVICE = 32,
        }

        /// <summary>
        /// Level argument for the driver calls, naming by number which DRIVER_INFO record is
        /// written.
        /// </summary>
        public enum DRIVER_LEVEL : uint
        {
            DRIVER_LEVEL_01 = 1,
            DRIVER_LEVEL_02 = 2,
        }

        /// <summary>
        /// FormatMessageFromSystem looks the code up in the system message table, IgnoreInserts
        /// keeps placeholders as literal text since no arguments are passed, and MaxWidthMask stops
        /// the text from being broken into lines.
        /// </summary>
        [Flags]
        public enum FormatMessageOptions : uint
        {
            FormatMessageMaxWidthMask = 0x000000FF,
            FormatMessageIgnoreInserts = 0x00000200,
            FormatMessageFromSystem = 0x00001000,
        }

        /// <summary>
        /// dwDesiredAccess for CreateFile; reading a reparse point needs GenericRead and setting or
        /// deleting one needs GenericWrite.
        /// </summary>
        [Flags]
        public enum CreateFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        /// <summary>
        /// Share bits; granting them lets other openers keep using the folder while this handle is
        /// open.
        /// </summary>
        [Flags]
        public enum CreateFileShare : uint
        {
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        /// <summary>
        /// Makes CreateFile fail instead of creating anything when the path is absent.
        /// </summary>
        public enum CreateFileCreationDisposition : uint
        {
            OpenExisting = 3,
        }

        /// <summary>
        /// BackupSemantics is needed to open a directory at all, and OpenReparsePoint opens the
        /// junction itself instead of following it to its target.
        /// </summary>
        [Flags]
        public enum CreateFileAttributes : uint
        {
            OpenReparsePoint = 0x00200000,
            BackupSemantics = 0x02000000,
        }

        #endregion

        #region Structures

        /// <summary>
        /// Level 2 record for GetPrinter, SetPrinter and AddPrinter; its strings marshal from
        /// Unicode pointers and must be read while the buffer holding them is alive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Smaller level 5 record, enough to change a printer's port or attributes through
        /// SetPrinter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_5
        {
            public string pPrinterName;
            public string pPortName;
            public uint Attributes;
            public uint DeviceNotSelectedTimeout;
            public uint TransmissionRetryTimeout;
        }

        /// <summary>
        /// pDatatype and pDevMode are raw pointers so IntPtr.Zero can stand for the printer's
        /// defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public OpenPrinterAccessMask DesiredAccess;
        }

        /// <summary>
        /// Level 2 record of EnumPorts; fPortType holds PortType bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PORT_INFO_2
        {
            public string pPortName;
            public string pMonitorName;
            public string pDescription;
            public uint fPortType;
            public uint Reserved;
        }

        /// <summary>The Standard TCP/IP port monitor's port record (XcvData AddPort and GetConfigInfo).</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PORT_DATA_1
        {
            /// <summary>
            /// ByValTStr sizes count characters including the terminating null, so this name holds
            /// at most 63 characters and longer text is cut.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sztPortName;
            public uint dwVersion;
            public uint dwProtocol;
            public uint cbSize;
            public uint dwReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)]
            public string sztHostAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string sztSNMPCommunity;
            public uint dwDoubleSpool;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string sztQueue;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string sztIPAddress;
            /// <summary>
            /// Occupies its fixed byte count in the marshaled layout, keeping dwPortNumber and the
            /// later fields at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
            public byte[] Reserved;
            public uint dwPortNumber;
            public uint dwSNMPEnabled;
            public uint dwSNMPDevIndex;
        }

        /// <summary>
        /// Input to XcvData for GetConfigInfo; dwVersion picks the structure version the monitor
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CONFIG_INFO_DATA_1
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] Reserved;
            public uint dwVersion;
        }

        /// <summary>
        /// Input to XcvData for DeletePort; the reserved bytes keep dwVersion at its native offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DELETE_PORT_DATA_1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sztPortName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 98)]
            public byte[] Reserved;
            public uint dwVersion;
            public uint dwReserved;
        }

        /// <summary>
        /// Records written by EnumPrinterDataEx; pValueName and pData point into the same buffer
        /// and the cb members are byte counts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_ENUM_VALUES
        {
            public IntPtr pValueName;
            public int cbValueName;
            public RegistryValueKind dwType;
            public IntPtr pData;
            public int cbData;
        }

        /// <summary>
        /// Level 1 driver record, holding only the driver name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DRIVER_INFO_1
        {
            public string pName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DRIVER_INFO_3
        {
            public uint cVersion;
            public string pName;
            public string pEnvironment;
            public string pDriverPath;
            public string pDataFile;
            public string pConfigFile;
            public string pHelpFile;
            /// <summary>
            /// Raw pointer because the value is a list of null-separated names ended by a double
            /// null, which string marshaling would stop reading at the first null.
            /// </summary>
            public IntPtr pDependentFiles;
            public string pMonitorName;
            public string pDefaultDataType;
        }

        /// <summary>
        /// Passed to AddMonitor at level 2 to register a port monitor DLL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITOR_INFO_2
        {
            public string pName;
            public string pEnvironment;
            public string pDLLName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf(OSVERSIONINFOEX) before GetVersionEx, which uses it to
            /// tell which structure it was given.
            /// </summary>
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>Header of a mount point reparse buffer; the path bytes follow it.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct REPARSE_DATA_BUFFER
        {
            /// <summary>
            /// Offsets and lengths are byte counts from the start of the path data and exclude the
            /// terminating null; a substitute name \??\C:\x has length 16, so with its null the
            /// print name can start at offset 18.
            /// </summary>
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            public ushort SubstituteNameOffset;
            public ushort SubstituteNameLength;
            public ushort PrintNameOffset;
            public ushort PrintNameLength;
        }

        #endregion

        #region winspool.drv

        /// <summary>
        /// The access asked for in pDefault.DesiredAccess limits which later calls succeed on the
        /// handle; a null name opens the local print server.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out SafePrinterHandle phPrinter, ref PRINTER_DEFAULTS pDefault);

        /// <summary>
        /// Takes the raw value so it can be called where only an IntPtr is held, such as inside a
        /// safe handle's release.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Returns the new printer's handle, or IntPtr.Zero on failure; no safe handle owns it, so
        /// it has to be closed with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "AddPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr AddPrinter(string pName, uint level, ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool DeletePrinter(SafePrinterHandle hPrinter);

        /// <summary>
        /// Two-pass call like EnumJobs; pcReturned counts records of the chosen level laid out back
        /// to back.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinters(PrinterEnumFlags flags, string name, uint level, SafeLocalAllocHandle pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "EnumPortsW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPorts(string pName, uint level, SafeLocalAllocHandle pPorts, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "EnumPrinterDriversW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinterDrivers(string pName, string pEnvironment, uint level, SafeLocalAllocHandle pDriverInfo, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        /// <summary>
        /// level chooses which PRINTER_INFO layout is written, 2 for PRINTER_INFO_2.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinter(SafePrinterHandle hPrinter, int level, SafeLocalAllocHandle pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Three overloads share SetPrinterW: the pointer form suits a command with level 0, and
        /// the others pass a level 2 or level 5 record.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetPrinter(SafePrinterHandle hPrinter, int level, IntPtr pPrinter, PrinterCommand command);

        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetPrinter(SafePrinterHandle hPrinter, int level, ref PRINTER_INFO_2 pPrinter, PrinterCommand command);

        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetPrinter(SafePrinterHandle hPrinter, int level, ref PRINTER_INFO_5 pPrinter, PrinterCommand command);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterDriverW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinterDriver(SafePrinterHandle hPrinter, string pEnvironment, int level, SafeLocalAllocHandle pDriverInfo, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Returns the error code itself; with too small an nSize it returns ErrorMoreData and
        /// pcbNeeded gives the size to retry with.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterDataExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetPrinterDataEx(SafePrinterHandle hPrinter, string pKeyName, string pValueName, out uint pType, SafeLocalAllocHandle pData, uint nSize, out uint pcbNeeded);

        /// <summary>
        /// Same entry point as GetPrinterDataEx but fills a managed byte array, so no unmanaged
        /// buffer is needed.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetPrinterDataExW(SafePrinterHandle hPrinter, string pKeyName, string pValueName, out uint pType, byte[] pData, uint nSize, out uint pcbNeeded);

        /// <summary>
        /// Writes a DWORD value: type is REG_DWORD and cbData is 4.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetPrinterDataExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint SetPrinterDataEx(SafePrinterHandle hPrinter, string pKeyName, string pValueName, uint type, ref int pData, int cbData);

        /// <summary>
        /// cbData counts bytes including the terminating null, so "abc" takes (3 + 1) × 2 = 8.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetPrinterDataExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint SetPrinterDataEx(SafePrinterHandle hPrinter, string pKeyName, string pValueName, uint type, string pData, int cbData);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint SetPrinterDataExW(SafePrinterHandle hPrinter, string pKeyName, string pValueName, uint type, byte[] pData, int cbData);

        /// <summary>
        /// Subkey names come back as a null-separated list ended by two nulls; cbSubkey and
        /// pcbSubkey are byte counts.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumPrinterKeyW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint EnumPrinterKey(SafePrinterHandle hPrinter, string pKeyName, SafeLocalAllocHandle pSubkey, int cbSubkey, out int pcbSubkey);

        /// <summary>
        /// Writes pnEnumValues PRINTER_ENUM_VALUES records whose pointers aim into the same buffer,
        /// so it has to stay allocated until every value is read.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumPrinterDataExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint EnumPrinterDataEx(SafePrinterHandle hPrinter, string pKeyName, SafeLocalAllocHandle pEnumValues, int cbEnumValues, out int pcbEnumValues, out int pnEnumValues);

        [DllImport("winspool.drv", EntryPoint = "DeletePrinterDataExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint DeletePrinterDataEx(SafePrinterHandle hPrinter, string pKeyName, string pValueName);

        [DllImport("winspool.drv", EntryPoint = "DeletePrinterKeyW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint DeletePrinterKey(SafePrinterHandle hPrinter, string pKeyName);

        /// <summary>
        /// GetConfigInfo form: a CONFIG_INFO_DATA_1 in, the port's PORT_DATA_1 out. For every
        /// overload the bool only tells whether the call reached the monitor; pdwStatus carries the
        /// monitor's own result code.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool XcvData(SafePrinterHandle hXcv, string pszDataName, ref CONFIG_INFO_DATA_1 pInputData, int cbInputData, ref PORT_DATA_1 pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);

        /// <summary>
        /// AddPort form, taking the new port's PORT_DATA_1.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool XcvData(SafePrinterHandle hXcv, string pszDataName, ref PORT_DATA_1 pInputData, int cbInputData, byte[] pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);

        /// <summary>
        /// DeletePort form, taking the port name in DELETE_PORT_DATA_1.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool XcvData(SafePrinterHandle hXcv, string pszDataName, ref DELETE_PORT_DATA_1 pInputData, int cbInputData, byte[] pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);

        /// <summary>
        /// Form for commands whose input and output are plain byte blocks.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool XcvData(SafePrinterHandle hXcv, string pszDataName, byte[] pInputData, int cbInputData, byte[] pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);

        [DllImport("winspool.drv", EntryPoint = "DeviceCapabilitiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeviceCapabilities(string pDevice, string pPort, DeviceCapability fwCapability, SafeLocalAllocHandle pOutput, IntPtr pDevMode);

        /// <summary>
        /// Raw IntPtr so a handle held as a plain value can be closed.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FindClosePrinterChangeNotification(IntPtr hChange);

        [DllImport("winspool.drv", EntryPoint = "AddMonitorW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool AddMonitor(string pName, uint level, ref MONITOR_INFO_2 pMonitors);

        /// <summary>
        /// Removes a monitor by name; a null pName and pEnvironment mean the local machine and its
        /// own environment.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "DeleteMonitorW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteMonitor(string pName, string pEnvironment, string pMonitorName);

        #endregion

        #region kernel32.dll / advapi32.dll

        /// <summary>
        /// On failure returns a handle whose IsInvalid is true, with the cause in
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, CreateFileAccess dwDesiredAccess, CreateFileShare dwShareMode, IntPtr lpSecurityAttributes,
            CreateFileCreationDisposition dwCreationDisposition, CreateFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Buffers are raw pointers so a REPARSE_DATA_BUFFER header and its path bytes can sit
        /// together in one unmanaged block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr inBuffer, int nInBufferSize,
            IntPtr outBuffer, int nOutBufferSize, out int pBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Allocator for the buffers the Enum and Get calls fill; uBytes is IntPtr to match the
        /// native size width.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeLocalAllocHandle LocalAlloc(uint uFlags, IntPtr uBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeGlobalAllocHandle GlobalAlloc(uint uFlags, IntPtr dwBytes);

        /// <summary>
        /// Returns the block's address; each lock is paired with GlobalUnlock before the block is
        /// freed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeGlobalLockHandle GlobalLock(SafeGlobalAllocHandle hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// nSize is the StringBuilder's capacity in characters; the result is the number of
        /// characters written, or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FormatMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint FormatMessage(FormatMessageOptions dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId,
            StringBuilder lpBuffer, uint nSize, IntPtr arguments);

        [DllImport("kernel32.dll", EntryPoint = "GetVersionExW", CharSet = CharSet.Unicode)]
        public static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// Takes version numbers such as those from GetVersionEx and writes a product-type code to
        /// productType.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetProductInfo(int osMajorVersion, int osMinorVersion, int spMajorVersion, int spMinorVersion, out int productType);

        /// <summary>
        /// wow64Process becomes true only for a 32-bit process running on 64-bit Windows;
        /// GetCurrentProcess supplies the handle for this process.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool IsWow64Process(IntPtr hProcess, ref bool wow64Process);

        /// <summary>
        /// Returns a pseudo-handle that needs no closing.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        #endregion

        #region Helpers

        /// <summary>
        /// Adds through a 64-bit sum so it works for either pointer width; a 24-byte record array
        /// at 0x1000 puts record 2 at MovePointer(p, 2 * 24) = 0x1030. On a 32-bit process a sum
        /// out of range makes the IntPtr constructor throw OverflowException.
        /// </summary>
        public static IntPtr MovePointer(IntPtr pointer, int offset)
        {
            return new IntPtr(pointer.ToInt64() + offset);
        }

        /// <summary>
        /// Returns the locked DEVMODE of the settings; disposing the handle unlocks and frees it.
        /// </summary>
        public static SafeGlobalLockHandle PrinterSettingsToDevModePtr(PrinterSettings printerSettings)
        {
            // GetHdevmode returns a global memory copy of the settings' DEVMODE that the caller
            // owns; wrapping it in SafeGlobalAllocHandle ties its freeing to the returned lock
            // handle.
            return new DevModeLockHandle(new SafeGlobalAllocHandle(printerSettings.GetHdevmode()));
        }

        /// <summary>
        /// A second GlobalLock import returning the raw IntPtr, which is what the lock handle's
        /// base constructor is given.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock", SetLastError = true)]
        private static extern IntPtr GlobalLockPointer(SafeGlobalAllocHandle hMem);

        /// <summary>A lock on a DEVMODE block that also frees the block when released.</summary>
        private sealed class DevModeLockHandle : SafeGlobalLockHandle
        {
            /// <summary>
            /// Owned by this lock handle and disposed only when the lock is released.
            /// </summary>
            private readonly SafeGlobalAllocHandle devModeHandle;

            /// <summary>
            /// The block is locked inside the base constructor call, before the field is set.
            /// </summary>
            public DevModeLockHandle(SafeGlobalAllocHandle devModeHandle)
                : base(GlobalLockPointer(devModeHandle))
            {
                this.devModeHandle = devModeHandle;
            }

            protected override bool ReleaseHandle()
            {
                // The base release runs first and the allocation is disposed after it whatever
                // that returns, so the block is freed only once this handle gives up its lock.
                var released = base.ReleaseHandle();
                devModeHandle.Dispose();
                return released;
            }
        }

        #endregion
    }
}
