namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Constants and brands for Mac
    /// </summary>
    public static class MacBranding
    {
        public static readonly string PoweredByText = "";
        /// <summary>
        /// Static branding text used by the UI.
        /// </summary>
        public static readonly string CopyrightText = $"Copyright © 2003-2023 IXVEVO Inc."; // May be a safe default, but don't show this if branding fails to init
        public static readonly string CompanyFolderName = "Evritro";
        public static readonly string CompanyId = "com.evritro";

        public static readonly string BaseInstallPath = $"/Library/Application Support/{CompanyFolderName}";
        /// <summary>
        /// Default server address used when no ServerUrl has been stored.
        /// </summary>
        public static readonly string DefaultServerUrl = "https://agent-server.example";
        public static readonly string SecurePrinterName = "IXVEVO Secure Printer";
    }
}
