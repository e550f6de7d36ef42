namespace ElteLix.PrintAgent
{
    public static class Branding
    {
        /// <summary>
        /// label to indicate who provided the software
        /// </summary>
        public const string PoweredByLabel = "Powered By Evritro";

        /// <summary>
        /// value to set a service's ServiceName
        /// </summary>
        public const string PrintAgentServiceName = "IXVEVO GarnoDor Service";

        /// <summary>
        /// Company Name
        /// </summary>
        public const string CompanyName = "IXVEVO";

        /// <summary>
        /// Feature name whose presense will cause services to run
        /// </summary>
        public const string SecureReleaseFeature = "JetAdvantage Secure Print";

        /// <summary>
        /// Short name. Do not use unless necessary.
        /// </summary>
        public const string SecureReleaseFeatureShort = "Secure Print";

        /// <summary>
        /// Service identity strings; changing a name here changes what the service registers and
        /// shows.
        /// </summary>
        public const string SpoolerServiceName = "Secure Spooler Service";
        public const string SpoolerServiceDisplayName = "IXVEVO GarnoDor Spooler Service";
        public const string SecurePrinterName = "IXVEVO JetAdvantage Secure Printer";

        public const string SecurePrinterDriverName = "Beacon Secure Printer Driver";
        /// <summary>
        /// Print processor name is matched as written, so keep its exact spelling.
        /// </summary>
        public const string SecurePrinterPrintProcessorName = "hpcpp180";

        public const string SecureReleaseApp = "IXVEVO JetAdvantage Secure Print";        
    }
}
