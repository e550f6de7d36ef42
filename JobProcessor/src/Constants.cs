/*
 * Holds the string names that agent components share: Windows service names, current and
 * deprecated, registry key paths and registry value names, a named mutex and two named events.
 * Most key paths are built by concatenating onto RegKeyNameEvritroRoot or onto another key
 * constant, so moving a parent key moves its children with it. The service-name members are
 * properties rather than const fields, and the ones returning arrays build a new array on every
 * read. Nothing here reads or writes the registry or services; the values are only names that
 * other code passes to those APIs.
 */
namespace ElteLix.PrintAgent
{
    public static class Constants
    {
        public const string ElteLix = @"ElteLix";
        public const string GarnoDor = @"GarnoDor";

        public static string PrintAgentServiceName { get { return @"IXVEVO GarnoDor Service"; } }
        /// <summary>
        /// A fresh array is returned on each read, so a caller that changes an element does not
        /// affect later reads.
        /// </summary>
        public static string[] DeprecatedPrintAgentServiceNames { get { return new string[] { "ElteLix Print Agent" }; } }

        /// <summary>
        /// Reuses the SecureReleaseServiceName const as one element, so renaming that const changes
        /// this list too.
        /// </summary>
        public static string[] DeprecatedPrintSpoolerServiceNames { get { return new string[] { "Secure Spooler Service", SecureReleaseServiceName, "ElteLix GarnoDor Spooler Service", "GarnoDor Spooler Service" }; } }
        public static string SecurePrintServiceName { get { return @"Secure Spooler Service"; } }

        /// <summary>
        /// Parent of most keys below; RegKeyNameInstalledComponents spells the same prefix out
        /// literally, so it and its Tracker child do not follow a change to this root.
        /// </summary>
        public const string RegKeyNameEvritroRoot = @"SOFTWARE\ElteLix";
        public const string RegKeyNameInstalledComponents = @"SOFTWARE\ElteLix\InstalledComponents";
        /// <summary>
        /// Appends a Tracker subkey to the installed-components key.
        /// </summary>
        public const string RegKeyNameInstalledComponentsTracker = RegKeyNameInstalledComponents + @"\Tracker";
        public const string RegKeyNameDistributionAgent = RegKeyNameEvritroRoot + @"\PrintAgent\ComTasks\DistributionAgent";
        public const string RegKeyNamePrintAgent = RegKeyNameEvritroRoot + @"\PrintAgent";
        public const string RegKeyNamePrintAgentService = RegKeyNameEvritroRoot + @"\PrintAgent\PrintAgentService";
        public const string RegKeyNameSecurePrintService = RegKeyNameEvritroRoot + @"\PrintAgent\SecurePrintService";
        public const string RegKeyNameAdExporter = RegKeyNameEvritroRoot + @"\PrintAgent\Utilities\AdExporter";

        /// <summary>
        /// The JobPosting, ScheduledTasks and Log keys that follow are all subkeys of this
        /// JobProcessor path.
        /// </summary>
        public const string RegKeyNameJobProcessor = RegKeyNameEvritroRoot + @"\PrintAgent\JobProcessor";
        public const string RegKeyNameJobPosting = RegKeyNameEvritroRoot + @"\PrintAgent\JobProcessor\JobPosting";
        public const string RegKeyNameScheduledTasks = RegKeyNameEvritroRoot + @"\PrintAgent\JobProcessor\ScheduledTasks";

        public const string RegKeyNamePrintAgentLog = RegKeyNameEvritroRoot + @"\PrintAgent\JobProcessor\Log";

        public const string RegKeyNamePrintTracker = RegKeyNameEvritroRoot + @"\PrintAgent\PrintTracker";
        /// <summary>
        /// Chained twice: the profiler key sits under PrintTracker and the profiler log key sits
        /// under the profiler key.
        /// </summary>
        public const string RegKeyNamePrintProfiler = RegKeyNamePrintTracker + @"\PrintProfiler";
        public const string RegKeyNamePrintProfilerLog = RegKeyNamePrintProfiler + @"\Log";

        /// <summary>
        /// The names from here down are value names inside a key, not key paths, and are combined
        /// with one of the key constants above when read.
        /// </summary>
        public const string RegValueNamePath = "Path";
        public const string RegValueNamePathLeafName = "PathLeafName";
        public const string RegValueNameVersion = "Version";
        public const string RegValueNameApplicationDataPath = "ApplicationDataPath";
        public const string RegValueNameCustomizedDomain = "CustomizedDomainEncrypted";
        public const string RegValueSecurePrinterName = "SecurePrinterName";
        public const string RegValueNameSeverUrl = "ServerUrl";
        public const string RegValueNameOperatingMode = "OperatingMode";
        public const string RegValueEnforceCertificateValidation = "EnforceCertificateValidation";
        public const string RegValueServerProtocolVersion = "ServerProtocolVersion";
        public const string RegValueDefaultDataPrivacyRegion = "DefaultDataPrivacyRegion";
        public const string RegValueNameProxyUrl = "ProxyUrl";
        public const string RegValueNameProxyUsername = "ProxyUsername";
        public const string RegValueNameProxyPassword = "ProxyPassword";
        public const string RegValueNameProxyBypassEnabled = "ProxyBypassEnabled";
        public const string RegValueNameMachineGuid = "MachineGuid";
        public const string RegValueNameFaulted = "Faulted";
        public const string RegValueNameFaultReason = "FaultReason";
        public const string RegValueNameEncryptOutboundJobs = "EncryptOutboundJobs";
        public const string RegValueNameMaxBatchSize = "MaxBatchSize";
        public const string RegValueNameLastJobPostedTime = "LastJobPostedTime";
        public const string RegValueNameType = "Type";
        public const string RegValueNamePrintServer = "PrintServer";
        public const string RegValueNameDisableAutomaticUpdate = "DisableAutomaticUpdate";

        public const string RegValueRegisteredRegion = "RegisteredRegion";

        public const string SecureReleaseServiceName = "ElteLix Secure Release Service";

        public const string JalvitorPrintServiceName = @"PSPrintSvr";

        /// <summary>
        /// A command-line switch token; matching it is left to whatever parses the arguments.
        /// </summary>
        public const string InitiatorSessionIdArg = "/INITIATORSESSIONID";

        /// <summary>
        /// The Global\ prefix places the mutex in the global kernel namespace, so processes in
        /// different sessions, such as a service and a user session, open the same object.
        /// </summary>
        public const string PrintAgentUpdaterMutex = @"Global\ED9E4A56-PrintAgentUpdater";

        /// <summary>
        /// Both event names share one Global\ prefix and differ only in their suffix, so each opens
        /// a distinct system-wide event.
        /// </summary>
        public const string ShutdownEventName = @"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-ShutdownEvent";
        public const string InvalidateSettingsEventName = @"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-InvalidateSettingsEvent";
    }
}
