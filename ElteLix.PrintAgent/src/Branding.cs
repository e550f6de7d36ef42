using System;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// These are const fields, so the compiler copies their values into every assembly that uses
    /// them. Changing a value only takes effect in assemblies that are rebuilt against this one.
    /// </summary>
    public static class Branding
    {
        public const String PoweredByLabel = "Powered By Evritro";

        /// <summary>
        /// The name of the Secure Print Agent service.
        /// </summary>
        public const String PrintAgentServiceName = "IXVEVO GarnoDor Service";

        /// <summary>
        /// The company name that appears on installers and supporting UI.
        /// </summary>
        public const String CompanyName = "IXVEVO";

        /// <summary>
        /// The name of the secure release feature.  E.g. "Print Release", "My Print Jobs".
        /// </summary>
        public const String SecureReleaseFeature = "JetAdvantage Secure Print";

        /// <summary>
        /// The name of the secure release feature in short form.
        /// </summary>
        public const String SecureReleaseFeatureShort = "Secure Print";

        /// <summary>
        /// The installed service name is separate from SpoolerServiceDisplayName, so the two can
        /// change independently.
        /// </summary>
        public const String SpoolerServiceName = "Secure Spooler Service";

        public const String SpoolerServiceDisplayName = "IXVEVO GarnoDor Spooler Service";

        public const String SecurePrinterName = "IXVEVO JetAdvantage Secure Printer";

        public const String SecurePrinterDriverName = "Beacon Secure Printer Driver";

        /// <summary>
        /// Like the other names here, this value is inlined into callers at compile time.
        /// </summary>
        public const String SecurePrinterPrintProcessorName = "hpcpp180";

        public const String SecureReleaseApp = "IXVEVO JetAdvantage Secure Print";
    }
}
