using System;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;

namespace ElteLix.IppCore
{
  /// <summary>
  /// Represents a how we want to handle the a ipp message
  /// </summary>
  public interface IJobReleaser
  {
    /// <summary>
    /// Release the job for printing, i.e. spool the job to device.
    /// This means the job reaches spooled state and does not mean it is printed.
    /// </summary>
    void ReleaseJob(IppJobObject job);
  }

  /// <summary>
  /// Represents a way for authenticating incoming ipp request
  /// </summary>
  public interface IUserAuthenticator
  {
    /// <summary>
    /// Indicates the type of authentication (Basic / Integrated
    /// </summary>
    UserAuthenciationMode Mode { get; }

    /// <summary>
    /// Authenticate the request and returns the requesting username
    /// or domain\username if in domain
    /// </summary>
    /// <returns>Requesting username</returns>
    string Authenticate(CallContext callContext);
  }

  /// <summary>
  /// Provides factory for creating IJobDataStorage
  /// used by IppJobObject instance
  /// </summary>
  public interface IJobDataStorageFactory
  {
    /// <summary>
    /// Creates new instance of IJobDataStorage
    /// </summary>
    IJobDataStorage Create();
  }

  /// <summary>
  /// Provides temporary storage for job data e.g. in file or memory
  /// </summary>
  public interface IJobDataStorage : IDisposable
  {
    /// <summary>
    /// Returns number of bytes in storage
    /// </summary>
    int JobDataLength { get; }

    /// <summary>
    /// Open a write stream to write job data to storage
    /// Stream must be released when done
    /// </summary>
    Stream OpenWrite();

    /// <summary>
    /// Opens a read stream to read job data from storage
    /// Stream must be released when done
    /// </summary>
    Stream OpenRead();
  }

  /// <summary>
  /// High byte of an IPP status code; comparing a status as short against these gives its class,
  /// for example 0x040A is at least ErrorClient and below ErrorServer.
  /// </summary>
  public static class IppStatusCodeCategory
  {
    public const short ErrorSuccessful = 0x0000;
    public const short ErrorInformational = 0x0100;
    public const short ErrorRedirection = 0x0200;
    public const short ErrorClient = 0x0400;
    public const short ErrorServer = 0x0500;
  }

  /// <summary>
  /// Byte tags used in the IPP encoding. Values below 0x10 are group delimiters; 0x10 to 0x1F are
  /// out-of-band; above that, value syntaxes grouped by the high nibble.
  /// </summary>
  public enum IppAttributeTag : byte
  {
    Reserved = 0x00,
    OperationAttributes = 0x01,
    JobAttributes = 0x02,
    EndOfAttributes = 0x03,
    PrinterAttributes = 0x04,
    UnsupportedAttributes = 0x05,
    // Others
    ReservedForFuture = 0x06,
    ReservedForChunking = 0x0F,
    
    // Out of Band
    Unsupported = 0x010,
    ReservedForDefault = 0x011,
    Unknown = 0x012,
    NoValue = 0x013,
    ReservedForOutOfBand = 0x014,

    // Integers
    Reserved2 = 0x20,
    Integer = 0x21,
    Boolean = 0x22,
    Enum = 0x23,
    ReservedForInteger = 0x24,

    // Octet Strings
    OctetString = 0x30,
    /// <summary>
    /// octetString with unspecified format: the same tag as OctetString.
    /// </summary>
    OctetStringUnspecified = 0x30,
    DateTime = 0x31,
    Resolution = 0x32,
    RangeOfInteger = 0x33,
    BegCollection = 0x34,
    TextWithLanguage = 0x35,
    NameWithLanguage = 0x36,
    EndCollection = 0x37,

    // Character Strings
    Reserved3 = 0x40,
    TextWithoutLanguage = 0x41,
    NameWithoutLanguage = 0x42,
    Reserved4 = 0x43,
    Keyword = 0x44,
    Uri = 0x45,
    UriScheme = 0x46,
    Charset = 0x47,
    NaturalLanguage = 0x48,
    MimeMediaType = 0x49,
    MemberAttributeName = 0x4a,

    // Atributes
    Reserved6 = 0x60
    
  }

  /// <summary>
  /// Backed by short so casting to short compares directly with IppStatusCodeCategory bounds.
  /// </summary>
  public enum IppStatusCode: short 
  {
    StatusOk = 0x0000,
    StatusOkIgnoredOrSubstitutedAttributes = 0x0001,
    StatusOkConflictingAttributes = 0x0002,
    ClientErrorBadRequest = 0x0400,
    ClientErrorForbidden = 0x0401,
    ClientErrorNotAuthenticated = 0x0402,
    ClientErrorNotAuthorized = 0x0403,
    ClientErrorNotPossible = 0x0404,
    ClientErrorTimeout = 0x0405,
    ClientErrorNotFound = 0x0406,
    ClientErrorGone = 0x0407,
		ClientErrorRequestEntityTooLarge = 0x0408,
    ClientErrorRequestValueTooLong = 0x0409,
    ClientErrorDocumentFormatNotSupported = 0x040A,
    ClientErrorAttributesOrValuesNotSupported = 0x040B,
    ClientErrorUriSchemeNotSupported = 0x040C,
    ClientErrorCharsetNotSupported = 0x040D,
    ClientErrorConflictingAttributes = 0x040E,
    ClientErrorCompressionNotSupported = 0x040F,
    ClientErrorCompressionError = 0x0410,
    ClientErrorDocumentFormatError = 0x0411,
    ClientErrorDocumentAccessError = 0x0412,
    ClientErrorAttributesNotSettable = 0x0413,
		ClientErrorIgnoredAllSubscriptions = 0x0414,
    ClientErrorTooManySubscriptions = 0x0415,
    ServerErrorInternalError = 0x0500,
    ServerErrorOperationNotSupported = 0x0501,
    ServerErrorServiceUnavailable = 0x0502,
    /// <summary>
    /// The only status that makes CheckPrinter fall back from IPP 2.0 to 1.1.
    /// </summary>
    ServerErrorVersionNotSupported = 0x0503,
    ServerErrorDeviceError = 0x0504,
    ServerErrorTemporaryError = 0x0505,
    ServerErrorNotAcceptingJobs = 0x0506,
    /// <summary>
    /// Mapped to ServerBusy by CheckIppResponse no matter which step returned it.
    /// </summary>
    ServerErrorBusy = 0x0507,
    ServerErrorJobCanceled = 0x0508,
    ServerErrorMultipleDocumentJobsNotSupported = 0x0509,
    ServerErrorPrinterIsDeactivated = 0x050A,
		ServerErrorTooManyJobs = 0x050B,
		ServerErrorTooManyDocuments = 0x050C
  }

  public enum IppOperation: short 
  {
    Reserved0 = 0x0000,
    Reserved1 = 0x0001,
    PrintJob = 0x0002,
    PrintUri = 0x0003,
    ValidateJob = 0x0004,
    CreateJob = 0x0005,
    SendDocument = 0x0006,
    SendUri = 0x0007,
    CancelJob = 0x0008,
    GetJobAttributes = 0x0009,
    GetJobs = 0x000A,
    GetPrinterAttributes = 0x000B,
    HoldJob = 0x000C,
    ReleaseJob = 0x000D,
    RestartJob = 0x000E,
    ReservedForFuture = 0x000F,
    PausePrinter = 0x0010,
    ResumePrinter = 0x0011,
    PurgeJobs = 0x0012,
    SetPrinterAttributes = 0x0013,
    SetJobAttributes = 0x0014,
    GetPrinterSupportedValues = 0x0015,
    CreatePrinterSubscriptions = 0x0016,
    CreateJobSubscriptions = 0x0017,
    GetSubscriptionAttributes = 0x0018,
    GetSubscriptions = 0x0019,
    RenewSubscription = 0x001A,
    CancelSubscription = 0x001B,
    GetNotifications = 0x001C,
    EnablePrinter = 0x0022,
    DisablePrinter = 0x0023,
    PausePrinterAfterCurrentJob = 0x0024,
    HoldNewJobs = 0x0025,
    ReleaseHeldNewJobs = 0x0026,
    DeactivatePrinter = 0x0027,
    ActivatePrinter = 0x0028,
    RestartPrinter = 0x0029,
    ShutdownPrinter = 0x002A,
    StartupPrinter = 0x002B,
    ReprocessJob = 0x002C,
    CancelCurrentJob = 0x002D,
    SuspendCurrentJob = 0x002E,
    ResumeJob = 0x002F,
    PromoteJob = 0x0030,
    ScheduleJobAfter = 0x0031,
    CancelDocument = 0x0033,
    GetDocumentAttributes = 0x0034,
    GetDocuments = 0x0035,
    DeleteDocument = 0x0036,
    SetDocumentAttributes = 0x0037,
    CancelJobs = 0x0038,
    CancelMyJobs = 0x0039,
    ResubmitJob = 0x003A,
    CloseJob = 0x003B,
    IdentifyPrinter = 0x003C,
    ValidateDocument = 0x003D,
		AddDocumentImages = 0x003E,
		AcknowledgeDocument = 0x003F,
		AcknowledgeIdentifyPrinter = 0x0040,
		AcknowledgeJob = 0x0041,
		FetchDocument = 0x0042,
		FetchJob = 0x0043,
		GetOutputDeviceAttributes = 0x0044,
		UpdateActiveJobs = 0x0045,
		DeregisterOutputDevice = 0x0046,
		UpdateDocumentStatus = 0x0047,
		UpdateJobStatus = 0x0048,
		UpdateOutputDeviceAttributes = 0x0049,
    GetNextDocumentData = 0x004A
  }

  public enum PdlOverrideSupportedKeyword
  {
    Attempted,	// No guarantee. Used for TPDs that do not describe formatting capabilities that may conflict with the file contents.
    NotAttempted,	// No override.
    Guaranteed // TPD sections are always used.
  };

  public enum MultipleDocumentHandlingKeyword
  {
    SingleDocument,
    SeparateDocumentsUncollatedCopies,
    SeparateDocumentsCollatedCopies,
    SingleDocumentNewSheet
  };

  public enum CompressionSupportedKeyword
  {
    None,
    Deflate,
    Gzip,
    Compress
  }

  /// <summary>
  /// Numbered as on the wire, starting at 3; a cast of 0 gives no named member.
  /// </summary>
  public enum PrinterState
  {
    Idle = 3,
    Processing = 4,
    Stopped = 5
  }

  public enum PrinterStateReasonsKeyword
  {
    _Report = 0,
    _Warning = 1,
    _Error = 2,
    Other = 3,
    None = 4,
    MediaNeeded = 5,
    MediaJam = 6,
    MovingToPaused = 7,
    Paused = 8,
    ShutDown = 9,
    ConnectingToDevice = 10,
    TimedOut = 11,
    Stopping = 12,
    StoppedPartly = 13,
    TonerLow = 14,
    TonerEmpty = 15,
    SpoolAreaFull = 16,
    CoverOpen = 17,
    InterlockOpen = 18,
    DoorOpen = 19,
    InputTrayMissing = 20,
    MediaLow = 21,
    MediaEmpty = 22,
    OutputTrayMissing = 23,
    OutputAreaAlmostFull = 24,
    OutputAreaFull = 25,
    MarkerSupplyLow = 26,
    MarkerSupplyEmpty = 27,
    MarkerWasteAlmostFull = 28,
    MarkerWasteFull = 29,
    FuserOverTemp = 30,
    FuserUnderTemp = 31,
    OpcNearEol = 32,
    OpcLifeOver = 33,
    DeveloperLow = 34,
    InterpreterResourceUnavailable = 35,	// AirPrint
    PrinterStopped = 36
  }

  /// <summary>
  /// Wire values start at 3. WaitForJobCompletion only stops on Completed.
  /// </summary>
  public enum JobState
  {
    Pending = 3,
    PendingHeld = 4,
    Processing = 5,
    ProcessingStopped = 6,
    Canceled = 7,
    Aborted = 8,
    Completed = 9
  }

  public enum JobStateReasonsKeyword
  {
    None = 0, // The job has no reasons. Either the job is proceeding normally, or the site has chosen not to report reasons.
    JobIncoming = 1, // The IPP object is accepting and storing one or more document data. There may or may not be any storage in the Printer object yet.
    JobDataInsufficient = 2, // The IPP object is expecting more document data in a subsequent operation.
    DocumentAccessError = 3, // Retrieval of an input document failed.
    SubmissionInterrupted = 4, // The job was not completely submitted for some reason.
    JobOutgoing = 5, // The IPP object is transmitting the job to a downstream IPP device, either another IPP object or an IPP printer.
    JobHoldUntilSpecified = 6, // The Job's 'job-hold-until' value is a value other than 'indefinite' or 'no-hold' and the time to release the job has not arrived.
    ResourcesAreNotReady = 7, // One or more resources for this job are not ready to be processed.
    PrinterStoppedPartly = 8, // The Printer object has determined that part, but not all, of the device has stopped.
    PrinterStopped = 9, // The Printer object has determined that the device has stopped and the human user needs to correct or replace components of the device.
    JobInterpreting = 10, // There is a Job that is RIPping to a Document..
    JobQueued = 11, // The Printer object has output the document to the marker and the marker has not started marking the media.
    JobTransforming = 12, // The document has RIPped but it has not been output to the marker yet.
    JobQueuedForMarker = 13, // The IPP object has queued the job for a subsequent transfer to an output device or marker. In this state, all document data is stored persistently such that the job can be restored if the server restarts for any reason.
    JobPrinting = 14, // The IPP object is actually marking media.
    JobCanceledByUser = 15, // The job was canceled by its user.
    JobCanceledByOperator = 16, // The job was canceled by an operator.
    JobCanceledAtDevice = 17, // The job was canceled by a local human user at the device.
    AbortedBySystem = 18, // The job was aborted due to errors down the output path that were not reported back to the IPP object prior to the IPP object sending the Job Status back to Pearl.
    UnsupportedCompression = 19, // The job was aborted because it specified an unsupported compression algorithm.
    CompressionError = 20, // The job was aborted because errors were detected decompressing the document data.
    UnsupportedDocumentFormat = 21, // The job was aborted because it specified an unsupported document format.
    DocumentFormatError = 22, // The job was aborted because errors were detected in the document data.
    ProcessingToStopPoint = 23, // The IPP object is terminating the job as a result of a Cancel-Current-Job, Cancel-Job. or Cancel-Jobs operation or as result of an IPP object decision.
    ServiceOffLine = 24, // An output device, to which the IPP object is transferring the job, has indicated that it is off-line. This may be because the device is physically disconnected or because the device has indicated that it is unavailable.
    JobCompletedSuccessfully = 25, // The job completed successfully.
    JobCompletedWithWarnings = 26, // The job completed with warnings.
    JobCompletedWithErrors = 27, // The job completed with errors.
    JobRestartable = 28, // A portion of the job completed successfully and the Printer object automatically set the job state to 'aborted'.The 'job-restartable' attribute in the Job Description group of attributes indicates the point at which the IPP object can restart the job when the user resubmits the job. (This does not apply to multi-document jobs).
    QueueInDevice = 29, // This value indicates that the job state has been copied to the Printer object's attribute 'xxx-supported'.
    DocumentUnprintableError = 30 // A document selected for printing was corrupt.
  }
  
  public enum RequiredByIpp
  {
    NotRequired = 0x00,
    V11 = 0x01,
    V20 = 0x02,
    AirPrint = 0x04,
    IppToolTests = 0x08
  }

  internal enum IppVersionSupportedKeyword
  {
    [Description("1.0")]
    V10 = 0,
    [Description("1.1")]
    V11 = 1,
    [Description("2.0")]
    V20 = 2,
    [Description("2.1")]
    V21 = 3,
    [Description("2.2")]
    V22 = 4
  }

  internal enum MediaKeyword_Name
  {
    Default = 0,
    IsoA4 = 1
  }

  public enum JobHoldUntilKeyword_Name
  {
    NoHold = 0,
    Indefinite = 1,
    DayTime = 2,
    Evening = 3,
    Night = 4,
    Weekend = 5,
    SecondShift = 6,
    ThirdShift = 7
  }

  public enum JobSheetsKeyword_Name
  {
    None = 0,
    Standard = 1,
    FirstPrintStreamPage = 2,
    JobBothSheet = 3,
    JobEndSheet = 4,
    JobStartSheet = 5	// at time of job-release
  }

  public enum OutputBinKeyword_Name
  {
    Top = 0,
    Middle = 1,
    Bottom = 2
  }

  public enum PrintColorModeKeyword
  {
    Auto = 0,
    AutoMonochrome = 1,
    BiLevel = 2,
    Color = 3,
    Highlight = 4,
    Monochrome = 5,
    ProcessBiLevel = 6,
    ProcessMonochrome = 7
  }

  public enum OrientationRequested
  {
    Portrait = 3,
    Landscape = 4,
    ReverseLandscape = 5,
    ReversePortrait = 6,
    None = 7
  }

  public enum PrintQuality
  {
    Draft = 3,
    Normal = 4,
    High = 5
  }

  /// <summary>
  /// Flag values combine with bitwise OR, so Default | MinMax is 0x05.
  /// </summary>
  [Flags]
  public enum MediaCollectionFlags
  {
    Default = 0x01,
    Ready = 0x02,
    MinMax = 0x04,
  }
}
