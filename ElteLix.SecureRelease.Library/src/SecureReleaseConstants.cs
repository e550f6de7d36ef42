/*
 * Registry key paths, registry value names and fixed names for the secure port, its port monitor
 * and the release service, kept in one place so every reader and writer agrees on spellings. The
 * key paths are verbatim literals, so each backslash is a plain path separator.
 */
namespace ElteLix.SecureRelease.Library
{
    public static class SecureReleaseConstants
    {
        #region Registry Key Paths

        public const string RegKeyBasePrinter = @"ElteLix";
        /// <summary>
        /// Relative path with no SOFTWARE prefix, unlike the two keys below; it is
        /// RegKeyBasePrinter plus one level.
        /// </summary>
        public const string RegKeySecurePrinter = @"ElteLix\SecureRelease";
        public const string RegKeySecureRelease = @"SOFTWARE\ElteLix\SecureRelease";
        /// <summary>
        /// RegKeySecureRelease extended by one more level.
        /// </summary>
        public const string RegKeySecurePort = @"SOFTWARE\ElteLix\SecureRelease\SecurePort";        

        #endregion

        #region Registry Value Names

        public const string RegValueSecurePortConfigurePortUICommandLine = "ConfigurePortUICommandLine";
        public const string RegValueSecurePortJobTcpPort = "JobTcpPort";
        public const string RegValueSecurePortNumberOfSecurePorts = "NumberOfSecurePorts";
        public const string RegValueSecurePortSecondarySecurePortPrefix = "SecondarySecurePortPrefix";

        public const string RegValueSecurePrinterOriginalPortNames = "OriginalPortNames";
        public const string RegValueSecurePrinterPrintGroup = "PrintGroup";
        public const string RegValueSecurePrinterSecured = "Secured";
        public const string RegValueSecurePrinterDelegation = "Delegation";

        public const string RegValueSecureReleaseServerHttpPort = "ServerHttpPort";
        public const string RegValueSecureReleaseStatus = "Status";

        #endregion

        #region Others        

        public const string PrimarySecurePortName = "EvritroSecurePort";
        /// <summary>
        /// The monitor name and the port description hold identical text.
        /// </summary>
        public const string SecurePortMonitorName = "ElteLix Secure Release Port";        
        public const string SecurePortDescription = "ElteLix Secure Release Port";
        public const string SecureReleaseServiceName = "ElteLix Secure Release Service";
        public const string SecureReleaseServiceLogSourceName = "SecureReleaseService";

        #endregion 
    }
}
