/*
 * Declares the spooler calls and native layouts for reading, deleting and watching print jobs,
 * plus the kernel32 pair that reaches an export inside a printer driver DLL. EnumJobs and GetJob
 * write JOB_INFO_2 records into a caller-supplied SafeLocalAllocHandle buffer.
 * FindFirstPrinterChangeNotification yields a handle that FindNextPrinterChangeNotification reads
 * from, and each read hands back a PRINTER_NOTIFY_INFO block that must go back through
 * FreePrinterNotifyInfo. LoadLibrary and GetProcAddress give a function pointer that can be bound
 * to the DrvQueryJobAttributes delegate, which fills an ATTRIBUTE_INFO_1.
 */
using System;
using System.Runtime.InteropServices;

namespace ElteLix.Library
{
    /// <summary>
    /// Print job and printer change notification declarations (winspool) and driver DLL loading
    /// (kernel32), for PrintJobInformation and PrinterChangeMonitor.
    /// </summary>
    public static partial class NativeMethods
    {
        /// <summary>
        /// Command value for SetJob; when only a command is sent, the level is 0 and pJob is
        /// IntPtr.Zero.
        /// </summary>
        public const uint JOB_CONTROL_DELETE = 5;
        /// <summary>
        /// Set in PRINTER_NOTIFY_OPTIONS.Flags on a FindNextPrinterChangeNotification call to get
        /// every watched field again instead of only the changed ones.
        /// </summary>
        public const uint PRINTER_NOTIFY_OPTIONS_REFRESH = 0x01;
        /// <summary>
        /// Tested against PRINTER_NOTIFY_INFO.Flags; when set, some changes were dropped and the
        /// reader should ask again with PRINTER_NOTIFY_OPTIONS_REFRESH.
        /// </summary>
        public const uint PRINTER_NOTIFY_INFO_DISCARDED = 0x01;

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        /// <summary>
        /// String members are marshaled from pointers into the same spooler buffer, so a record
        /// must be read while that buffer is still allocated; member order must match the native
        /// layout exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JOB_INFO_2
        {
            public uint JobId;
            public string pPrinterName;
            public string pMachineName;
            public string pUserName;
            public string pDocument;
            public string pNotifyName;
            public string pDatatype;
            public string pPrintProcessor;
            public string pParameters;
            public string pDriverName;
            public IntPtr pDevMode;
            public string pStatus;
            public IntPtr pSecurityDescriptor;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint StartTime;
            public uint UntilTime;
            public uint TotalPages;
            public uint Size;
            /// <summary>
            /// Held by value, so this member is wider than a pointer and shifts the offset of every
            /// later member.
            /// </summary>
            public SYSTEMTIME Submitted;
            public uint Time;
            public uint PagesPrinted;
        }

        /// <summary>
        /// One entry per notification type; pFields points to Count 16-bit field codes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_OPTIONS_TYPE
        {
            public ushort Type;
            public ushort Reserved0;
            public uint Reserved1;
            public uint Reserved2;
            public uint Count;
            public IntPtr pFields;
        }

        /// <summary>
        /// Count is the number of PRINTER_NOTIFY_OPTIONS_TYPE entries in the array pTypes points
        /// to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_OPTIONS
        {
            public uint Version;
            public uint Flags;
            public uint Count;
            public IntPtr pTypes;
        }

        /// <summary> The union of PRINTER_NOTIFY_INFO_DATA: cbBuf is also adwData[0]. </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_DATA
        {
            public uint cbBuf;
            public IntPtr pBuf;
        }

        /// <summary>
        /// Field says which value changed, and for job notifications Id is the job it belongs to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_INFO_DATA
        {
            public ushort Type;
            public ushort Field;
            public uint Reserved;
            public uint Id;
            public PRINTER_NOTIFY_DATA NotifyData;
        }

        /// <summary> Header of the block FindNextPrinterChangeNotification returns; aData0 is the first of Count entries. </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_INFO
        {
            public uint Version;
            public uint Flags;
            public uint Count;
            /// <summary>
            /// Entry i lies i times Marshal.SizeOf(PRINTER_NOTIFY_INFO_DATA) bytes past aData0,
            /// which MovePointer can compute.
            /// </summary>
            public PRINTER_NOTIFY_INFO_DATA aData0;
        }

        /// <summary>
        /// Job-prefixed members describe what the job asked for and Drv-prefixed ones what the
        /// driver itself applies.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ATTRIBUTE_INFO_1
        {
            public uint dwJobNumberOfPagesPerSide;
            public uint dwDrvNumberOfPagesPerSide;
            public uint dwNupBorderFlags;
            public uint dwJobPageOrderFlags;
            public uint dwDrvPageOrderFlags;
            public uint dwJobNumberOfCopies;
            public uint dwDrvNumberOfCopies;
        }

        /// <summary> The DrvQueryJobAttributes export of a printer driver's configuration (UI) DLL. </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate bool DrvQueryJobAttributes(IntPtr hPrinter, IntPtr pDevMode, uint dwLevel, ref ATTRIBUTE_INFO_1 lpAttributeInfo);

        /// <summary>
        /// Used in two passes: a call with too small a buffer fails and sets pcbNeeded, then a
        /// buffer of that size gets pcReturned records back to back.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumJobs(SafePrinterHandle hPrinter, uint firstJob, uint noJobs, uint level, SafeLocalAllocHandle pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "GetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetJob(SafePrinterHandle hPrinter, uint jobId, uint level, SafeLocalAllocHandle pJob, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// pJob is a raw pointer so a command-only call can pass IntPtr.Zero.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetJob(SafePrinterHandle hPrinter, uint jobId, uint level, IntPtr pJob, uint command);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern SafePrinterChangeNotificationHandle FindFirstPrinterChangeNotification(SafePrinterHandle hPrinter, PrinterChanges fdwFilter, uint fdwOptions, IntPtr pPrinterNotifyOptions);

        /// <summary>
        /// A non-zero ppPrinterNotifyInfo must be passed to FreePrinterNotifyInfo once its entries
        /// are read.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FindNextPrinterChangeNotification(SafePrinterChangeNotificationHandle hChange, out PrinterChanges pdwChange, IntPtr pPrinterNotifyOptions, out IntPtr ppPrinterNotifyInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FreePrinterNotifyInfo(IntPtr pPrinterNotifyInfo);

        /// <summary>
        /// The returned handle has to stay open while any delegate made from GetProcAddress on it
        /// is in use.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeLibraryHandle LoadLibrary(string lpFileName);

        /// <summary>
        /// Export names are single-byte strings, hence CharSet.Ansi; a name the module does not
        /// export yields IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        public static extern IntPtr GetProcAddress(SafeLibraryHandle hModule, string lpProcName);
    }
}
