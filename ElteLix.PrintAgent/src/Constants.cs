/*
 * Holds the fixed names the agent shares across its components: registry key paths, the value
 * names read and written beneath them, Windows service names, a command-line argument, and named
 * kernel objects. The key paths are const strings built from each other under one SOFTWARE\ElteLix
 * root, so changing a parent such as RegKeyNamePrintAgent moves every child key with it at compile
 * time. Other files read these directly. For example, the secure pull print manager reads the
 * DistributionAgent Path value, and the controller writes MachineGuid and Type under the
 * PrintAgent key.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace ElteLix.PrintAgent
{
    public static class Constants
    {
        public const string ElteLix = "ElteLix";
        public const string GarnoDor = "GarnoDor";

        #region --------------------------Registry Keys --------------------------
        /// <summary>
        /// The paths carry no hive prefix such as HKEY_LOCAL_MACHINE, so the hive is chosen by the
        /// code that opens them.
        /// </summary>
        public const string RegKeyNameEvritroRoot = @"SOFTWARE\ElteLix";
        public const string RegKeyNameInstalledComponents = RegKeyNameEvritroRoot + @"\InstalledComponents";
        public const string RegKeyNameInstalledComponentsTracker = RegKeyNameInstalledComponents + @"\Tracker";
        /// <summary>
        /// Uses RegKeyNamePrintAgent, declared below; C# constants resolve regardless of order. The
        /// value is SOFTWARE\ElteLix\PrintAgent\ComTasks\DistributionAgent.
        /// </summary>
        public const string RegKeyNameDistributionAgent = RegKeyNamePrintAgent + @"\ComTasks\DistributionAgent";
        public const string RegKeyNamePrintAgent = RegKeyNameEvritroRoot + @"\PrintAgent";
        public const string RegKeyNamePrintAgentService = RegKeyNamePrintAgent + @"\PrintAgentService";
        public const string RegKeyNameSecurePrintService = RegKeyNamePrintAgent + @"\SecurePrintService";
        public const string RegKeyNameAdExporter = RegKeyNamePrintAgent + @"\Utilities\AdExporter";
        public const string RegKeyNameJobProcessor = RegKeyNamePrintAgent + @"\JobProcessor";
        /// <summary>
        /// JobPosting and ScheduledTasks nest under JobProcessor, so they resolve to
        /// SOFTWARE\ElteLix\PrintAgent\JobProcessor\JobPosting and
        /// SOFTWARE\ElteLix\PrintAgent\JobProcessor\ScheduledTasks.
        /// </summary>
        public const string RegKeyNameJobPosting = RegKeyNameJobProcessor + @"\JobPosting";
        public const string RegKeyNameScheduledTasks = RegKeyNameJobProcessor + @"\ScheduledTasks";
        /// <summary>
        /// Resolves to SOFTWARE\ElteLix\PrintAgent\JobProcessor\Log, under JobProcessor rather
        /// than PrintAgent directly.
        /// </summary>
        public const string RegKeyNamePrintAgentLog = RegKeyNameJobProcessor + @"\Log";
        public const string RegKeyNamePrintTracker = RegKeyNamePrintAgent + @"\PrintTracker";
        /// <summary>
        /// PrintProfiler and its Log key sit below PrintTracker, giving
        /// SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler\Log for the deepest one.
        /// </summary>
        public const string RegKeyNamePrintProfiler = RegKeyNamePrintTracker + @"\PrintProfiler";
        public const string RegKeyNamePrintProfilerLog = RegKeyNamePrintProfiler + @"\Log";
        #endregion

        #region --------------------------Registry Value Names--------------------------
        public const string RegValueNamePath = "Path";
        public const string RegValueNamePathLeafName = "PathLeafName";
        public const string RegValueNameVersion = "Version";
        public const string RegValueNameApplicationDataPath = "ApplicationDataPath";
        /// <summary>
        /// The stored value name ends in Encrypted, which the constant's identifier does not, so a
        /// search for the registry text must use the value rather than the identifier.
        /// </summary>
        public const string RegValueNameCustomizedDomain = "CustomizedDomainEncrypted";
        public const string RegValueSecurePrinterName = "SecurePrinterName";
        public const string RegValueNameSeverUrl = "ServerUrl";
        public const string RegValueEnforceCertificateValidation = "EnforceCertificateValidation";
        public const string RegValueServerProtocolVersion = "ServerProtocolVersion";
        public const string RegValueNameProxyUrl = "ProxyUrl";
        public const string RegValueNameProxyUsername = "ProxyUsername";
        public const string RegValueNameProxyPassword = "ProxyPassword";
        public const string RegValueNameProxyBypassEnabled = "ProxyBypassEnabled";
        /// <summary>
        /// The controller writes this together with the Type value when a machine id and type are
        /// received at initialization.
        /// </summary>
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
        #endregion

        public static string PrintAgentServiceName => "ElteLix Print Agent Service";

        /// <summary>
        /// These properties are expression-bodied, so each access builds a new array, and a caller
        /// that changes the returned array does not affect later reads.
        /// </summary>
        public static string[] DeprecatedPrintAgentServiceNames =>
            new[] {"ElteLix Job Processor Service", "ElteLix Job Processor"};

        /// <summary>
        /// The second entry is the same text as SecureReleaseServiceName below.
        /// </summary>
        public static string[] DeprecatedPrintSpoolerServiceNames => new[]
        {
            "PSSecureReleaseService",
            "ElteLix Secure Release Service"
        };
        /// <summary>
        /// This is the service name used to look up the secure pull print service and passed to the
        /// sc.exe create command. SecureReleaseServiceName is the display name in that same
        /// command.
        /// </summary>
        public static string SecurePrintServiceName => "ElteLixSecurePullPrintService";

        public const string SecureReleaseServiceName = "ElteLix Secure Release Service";
        public const string JalvitorPrintServiceName = "PSPrintSvr";

        public const string InitiatorSessionIdArg = "/INITIATORSESSIONID";

        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide kernel object namespace, so
        /// processes in different sessions, including services, open the same object.
        /// </summary>
        public const string PrintAgentUpdaterMutex = @"Global\ED9E4A56-PrintAgentUpdater";

        #region ----------------------- Event -------------------------
        /// <summary>
        /// Both events use the Global\ prefix and share a name stem. They differ only in suffix, so
        /// each names a separate machine-wide event.
        /// </summary>
        public const string ShutdownEventName = @"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-ShutdownEvent";
        public const string InvalidateSettingsEventName = @"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-InvalidateSettingsEvent";
        #endregion
    }
}
