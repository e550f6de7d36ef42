/*
 * Collects the product's display and system names as string constants: service, printer, driver,
 * print processor and port names, and UI labels. Because they are const, each value is compiled
 * into every assembly that reads it, so changing one means rebuilding those assemblies too.
 */
namespace ElteLix.PrintAgent
{
    public static class Branding
    {
        public const string PoweredByLabel = "Powered By Evritro";
        public const string PrintAgentServiceName = "IXVEVO GarnoDor Service";
        public const string CompanyName = "IXVEVO";
        public const string SecureReleaseFeature = "Secure Print";
        /// <summary>
        /// Holds the same text as SecureReleaseFeature, but it can be changed separately.
        /// </summary>
        public const string SecureReleaseFeatureShort = "Secure Print";
        public const string SpoolerServiceName = "Secure Spooler Service";
        public const string SpoolerServiceDisplayName = "IXVEVO GarnoDor Spooler Service";
        public const string SecurePrinterName = "IXVEVO Secure Printer";
        public const string SecurePrinterDriverName = "Beacon Secure Printer Driver";
        public const string SecurePrinterPrintProcessorName = "hpcpp180";
        public const string SecureReleaseApp = "IXVEVO Secure Print";
        public const string EvritroPdfDriverName = "IXVEVO IPP Secure Print Driver";
        public const string MacSecurePrinterName = "HPSecurePrinter";
        public const string SecurePrintIppPortName = "HPIPPSecurePrintPort";
    }
}
