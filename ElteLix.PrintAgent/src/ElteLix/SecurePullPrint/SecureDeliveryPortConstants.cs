namespace ElteLix.SecurePullPrint
{
    /// <summary>
    /// Provides constant data for the Secure Delivery Port
    /// </summary>
    public static class SecureDeliveryPortConstants
    {
        #region Public Fields
        /// <summary>
        /// Registry key under which the SecureDeliveryPort settings are saved (used for Mac relay)
        /// </summary>
        public const string RegKeySecureDeliveryPort = @"SOFTWARE\ElteLix\PrintAgent\SecureDeliveryPort";

        /// <summary>
        /// Registry value (REG_DWORD) for the TCP Port Number (used for Mac relay) used by the port
        /// </summary>
        public const string RegValueSecureDeliveryPortJobTcpPort = "JobTcpPort";

        /// <summary>
        /// Mac Secure Printer Name.
        /// </summary>
        public const string MacSecurePrinterName            = "EvritroSecurePrinter";

        /// <summary>
        /// Old style secure delivery port name.
        /// </summary>
        public const string SecureDeliveryPortName          = "SecureDeliveryPort";

        /// <summary>
        /// IPP secure print port name.
        /// </summary>
        public const string SecurePrintIppPortName          = "EvritroIPPSecurePrintPort";

        /// <summary>
        /// Print port monitor name
        /// </summary>
        public const string SecureDeliveryPortMonitorName   = "Secure Delivery Port";

        /// <summary>
        /// The filename of the monitor when it's copied to the print processor dir
        /// </summary>
        public const string SecureDeliverPortMonitorFileName = "SecureDeliveryPort.dll";

        /// <summary>
        /// Monitor description used in print UI.
        /// </summary>
        public const string SecureDeliveryPortDescription   = "Secure Delivery Port";
        #endregion
    }
}
