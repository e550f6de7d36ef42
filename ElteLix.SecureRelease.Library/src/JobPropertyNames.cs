/*
 * Shared string keys naming the properties attached to a print job, so the code that writes a
 * property and the code that reads it use one spelling. Each constant is a compile-time literal,
 * so changing a value changes every caller's key on rebuild. It then no longer matches anything
 * already keyed by the old text. Most values repeat their field name exactly.
 */
namespace ElteLix.SecureRelease.Library
{
    public static class JobPropertyNames
    {
        public const string ActionedFinishingOptions = "ActionedFinishingOptions";
        public const string ApplicationName = "ApplicationName";
        public const string ApplicationDescription = "ApplicationDescription";
        public const string AuthenticationUserName = "AuthenticationUserName";
        /// <summary>
        /// Same text as SecureReleaseConstants.RegValueSecurePrinterDelegation, but the two
        /// constants are declared separately, so editing one leaves the other unchanged.
        /// </summary>
        public const string Delegation = "Delegation";
        public const string Activity = "Activity";
        public const string DeviceColorCapable = "DeviceColorCapable";
        public const string DeviceDuplexCapable = "DeviceDuplexCapable";
        public const string DeviceComment = "DeviceComment";
        public const string DeviceDriver = "DeviceDriver";
        public const string DeviceDriverDataFile = "DeviceDriverDataFile";
        public const string DeviceDriverFile = "DeviceDriverFile";
        public const string DeviceId = "DeviceId";
        public const string DeviceLocation = "DeviceLocation";
        public const string JobContents = "JobContents";
        public const string JobContentsDiscardCount = "JobContentsDiscardCount";
        public const string JobContentsPageCounter = "JobContentsPageCounter";
        public const string JobContentsSource = "JobContentsSource";
        public const string JobContentsWindows = "JobContentsWindows";
        public const string JobSize = "JobSize";
        public const string PageCounterError = "PageCounterError";
        public const string PolicyData = "PolicyData";
        public const string PrinterName = "PrinterName";
        /// <summary>
        /// The raw and normalized page counter results have separate keys, so both can be held on
        /// one job at the same time.
        /// </summary>
        public const string RawPageCounterResult = "RawPageCounterResult";
        public const string NormalizedPageCounterResult = "NormalizedPageCounterResult";
        public const string SubmissionTimeUtc = "SubmissionTimeUtc";
        public const string Toner = "Toner";
        public const string TransactionLogFailureCount = "TransactionLogFailureCount";
        public const string ReferIdentifier = "ReferIdentifier";
        public const string ReleaseTarget = "ReleaseTarget";
        public const string ReprintCount = "ReprintCount";
        public const string SpoolFilePath = "SpoolFilePath";        
        public const string WindowsPrintInfo = "WindowsPrintInfo";
        public const string DocumentType = "DocumentType";
        public const string SupportedFinishingOptions = "SupportedFinishingOptions";
        public const string PreviewStats = "PreviewStats";
        public const string ParentIdentifier = "ParentIdentifier";
        /// <summary>
        /// The value spells PDL in capitals while the field name uses Pdl; any comparison of keys
        /// by text sees the value, so keep it as written.
        /// </summary>
        public const string PdlFilePathInterim = "PDLFilePathInterim";
        /// <summary>
        /// Uses the same capitalised PDL spelling as the interim key above.
        /// </summary>
        public const string PdlFilePathFinal = "PDLFilePathFinal";
        public const string PageRange = "PageRange";
        public const string RawTotalPages = "RawTotalPages";
    }
}
