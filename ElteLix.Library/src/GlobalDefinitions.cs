using System;
using System.ComponentModel;
using ElteLix.AssetManagement.Library;
using System.Data.Common;

namespace ElteLix.Library
{
    #region global definitions
    public enum LogonProvider
    {
        Default = 0,
        Win35 = 1,
        Win40 = 2,
        Win50 = 3
    }

    /// <summary>
    /// Terminal-services and VMWare redirection each have an exclude and an include bit.
    /// </summary>
    [Flags]
    public enum ListPrinterOptions
    {
        None = 0,
        ExcludeTerminalServicesRedirected = 0x01,
        IncludeTerminalServicesRedirected = 0x02,
        ExcludeVMWareRedirected = 0x04,
        IncludeVMWareRedirected = 0x08,
        ListAttributes = 0x10,
        ListPortProperties = 0x20,
        DetailLevel1 = 0x40,
        IncludeClusterPrinters = 0x80
    }

    [Flags]
    public enum DsGetDcNameFlags
    {
        /// <summary>
        /// No zero member exists, so default(DsGetDcNameFlags) has no name.
        /// </summary>
        ForceRediscovery = 0x00000001,

        DirectoryServiceRequired = 0x00000010,
        DirectoryServicePreferred = 0x00000020,
        GlobalCatalogServerRequired = 0x00000040,
        PdcRequired = 0x00000080,
        BackgroundOnly = 0x00000100,
        IPRequired = 0x00000200,
        KdcRequired = 0x00000400,
        TimeservRequired = 0x00000800,
        WriteableRequired = 0x00001000,
        TimeservPreferred = 0x00002000,
        AvoidSelf = 0x00004000,
        OnlyLdapNeeded = 0x00008000,
        IsFlatName = 0x00010000,
        IsDnsName = 0x00020000,
        ReturnDnsName = 0x40000000,
        /// <summary>
        /// unchecked is required because 0x80000000 does not fit in a signed int; the value becomes
        /// int.MinValue.
        /// </summary>
        ReturnFlatName = unchecked((int)0x80000000)
    }

    /// <summary>
    /// Supplies the connection and the dialect details a query builder needs.
    /// </summary>
    public interface IDataProvider
    {
        void SetConnectionString(string connectionString);

        string ParameterPrefix { get; }
        DbConnection Connection { get; }

        /// <summary>
        /// Tells callers which syntax variant to emit, for example a TOP clause written as LIMIT.
        /// </summary>
        SqlSyntaxOptions SqlSyntaxOptions { get; }
    }

    /// <summary>
    /// Syntax options of individual databases and ODBC versions.
    /// </summary>
    [Flags]
    public enum SqlSyntaxOptions
    {
        None = 0x0,
        TopAsLimit = 0x01,
        Oracle = 0x02
    }

    /// <summary>
    /// Defines a generic provider for cloning <see cref="DbParameter"/> objects.
    /// </summary>
    public interface IDbParameterFactory
    {
        /// <summary>
        /// Deep-clones <see cref="DbParameter"/> object.
        /// </summary>
        /// <param name="source">A <see cref="DbParameter"/> to be cloned.</param>
        /// <returns>A cloned <see cref="DbParameter"/> object.</returns>
        DbParameter CloneParameter(DbParameter source);
    }

    public enum FileSearchOptions
    {
        AllDirectories = 0,
        TopDirectoryOnly = 1
    }
    #endregion

    #region printer definitions
    public delegate void ListPrinterInformationErrorHandler(string serverName, string printerName, Exception exception);

    public enum ChangeMonitorScope
    {
        Printer = 0,
        Server = 1
    }

    [Flags]
    public enum PrinterAttributes
    {
        Queued = 0x00000001,
        Direct = 0x00000002,
        Default = 0x00000004,
        Shared = 0x00000008,
        Network = 0x00000010,
        Hidden = 0x00000020,
        Local = 0x00000040,
        EnableDevQuery = 0x00000080,
        KeepPrintedJobs = 0x00000100,
        DoCompleteFirst = 0x00000200,
        WorkOffline = 0x00000400,
        EnableBidirectional = 0x00000800,
        RawOnly = 0x00001000,
        Published = 0x00002000,
        Fax = 0x00004000,
        TerminalServer = 0x00008000,
        TSPrinter = TerminalServer,
        DoNotSaveJobs = 0x00010000
    }

    /// <summary>
    /// Backed by uint so TimeoutChange can use the top bit without a cast.
    /// </summary>
    [Flags]
    public enum PrinterChanges : uint
    {
        AddPrinter = 0x00000001,
        SetPrinter = 0x00000002,
        DeletePrinter = 0x00000004,
        Add = AddPrinter,
        Delete = DeletePrinter,

        FailedConnectionPrinter = 0x00000008,

        /// <summary>
        /// Group masks cover a whole byte or nibble range, so testing against them catches any
        /// change in that group.
        /// </summary>
        PrinterChange = 0x000000FF,

        AddJob = 0x00000100,
        SetJob = 0x00000200,
        DeleteJob = 0x00000400,

        WriteJob = 0x00000800,

        JobChange = 0x0000FF00,

        AddForm = 0x00010000,
        SetForm = 0x00020000,
        DeleteForm = 0x00040000,

        /// <summary>
        /// 0x70000 covers the three form bits 0x10000, 0x20000 and 0x40000.
        /// </summary>
        FormChange = 0x00070000,

        AddPort = 0x00100000,
        ConfigurePort = 0x00200000,
        DeletePort = 0x00400000,

        PortChange = 0x00700000,

        AddPrintProcessor = 0x01000000,
        DeletePrintProcessor = 0x04000000,

        /// <summary>
        /// 0x07000000 also covers bit 0x02000000, which has no named member here.
        /// </summary>
        PrintProcessorChange = 0x07000000,

        AddPrinterDriver = 0x10000000,
        SetPrinterDriver = 0x20000000,
        DeletePrinterDriver = 0x40000000,

        PrinterDriverChange = 0x70000000,

        TimeoutChange = 0x80000000,

        /// <summary>
        /// Combines every group mask, including TimeoutChange.
        /// </summary>
        All = PrinterChange | JobChange | FormChange | PortChange | PrintProcessorChange | PrinterDriverChange | TimeoutChange
    }

    /// <summary>
    /// Fixed is zero, so HasFlag(Fixed) is always true and cannot test for fixed memory.
    /// </summary>
    [Flags]
    public enum GlobalAllocMode
    {
        /// <summary>
        /// Allocates movable memory initialized to zero.
        /// This flag is equivalent to Movable|ZeroInit.
        /// </summary>
        Handle = 0x00000042,

        /// <summary>
        /// Allocates fixed memory.
        /// The return value is a pointer to the memory object.
        /// </summary>
        Fixed = 0x0000,

        /// <summary>
        /// Allocates movable memory.
        /// The return value is a handle to the memory object.
        /// To translate the handle into a pointer, use GlobalLock.
        /// This value cannot be combined with Fixed.
        /// </summary>
        Movable = 0x0002,

        /// <summary>
        /// Initializes memory contents to zero.
        /// </summary>
        ZeroInit = 0x0040,

        /// <summary>
        /// Allocates fixed memory initialized to zero.
        /// This flag is equivalent to Fixed|ZeroInit.
        /// </summary>
        Pointer = ZeroInit,
    }

    [Flags]
    public enum LocalAllocFlags
    {
        LMEM_FIXED = 0x0000,
        LMEM_MOVEABLE = 0x0002,
        LMEM_ZEROINIT = 0x0040,
        /// <summary>
        /// LMEM_FIXED is zero, so LPTR equals LMEM_ZEROINIT, 0x0040; LHND is 0x0002 | 0x0040 =
        /// 0x0042.
        /// </summary>
        LPTR = (LMEM_FIXED | LMEM_ZEROINIT),
        LHND = (LMEM_MOVEABLE | LMEM_ZEROINIT),
    }

    internal enum CompletedState
    {
        NotCompleted,
        CompletedSynchronously,
        CompletedAsynchronously
    }

    internal enum WriteXmlValueBy
    {
        nil, value, custom
    }

    internal enum NotificationType
    {
        Printer,
        Job
    }
    #endregion

    #region notification definitions
    public interface INotifyPropertyChanging : INotifyPropertyChanged
    {
        event PropertyChangingEventHandler PropertyChanging;
    }

    /// <summary>
    /// ResumePropertyEvents returns a bool, so suspend and resume form a pair callers must balance.
    /// </summary>
    public interface INotifyPropertySuspendEvents
    {
        void SuspendPropertyEvents();
        bool ResumePropertyEvents();

        bool PropertyEventsSuspended { get; }
    }

    /// <summary>
    /// Takes cancelable event args, so a handler can veto a property change before it happens.
    /// </summary>
    public delegate void PropertyChangingEventHandler(object sender, CancelPropertyNotificationEventArgs e);
    #endregion

    public delegate void ErrorHandler(Exception error);
}
