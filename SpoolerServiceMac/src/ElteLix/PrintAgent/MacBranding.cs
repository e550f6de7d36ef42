/*
 * Holds the fixed branding strings for the macOS agent: display texts, an identifier, the install
 * folder, a default server address and a printer name.
 */
using ElteLix.SecurePullPrint.Service;

namespace ElteLix.PrintAgent
{
    public static class MacBranding
    {
        public static readonly string PoweredByText = "";
        public static readonly string CopyrightText = "Copyright © 2003-2023 Northwind Inc.";
        public static readonly string CompanyFolderName = "Evritro";
        public static readonly string CompanyId = "com.evritro";
        /// <summary>
        /// Static readonly fields initialise in textual order, so CompanyFolderName is already set
        /// when this path is built and must stay declared above it.
        /// </summary>
        public static readonly string BaseInstallPath = "/Library/Application Support/" + CompanyFolderName;
        public static readonly string DefaultServerUrl = "https://garnodor.example";
        public static readonly string SecurePrinterName = "Northwind Secure Printer";
    }
}
