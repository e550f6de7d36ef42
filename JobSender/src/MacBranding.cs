/*
 * Holds fixed branding strings and paths. BaseInstallPath is built from CompanyFolderName during
 * type initialization, and static fields initialize in textual order, so CompanyFolderName must
 * stay declared above it.
 */
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    public static class MacBranding
    {
        public static readonly string PoweredByText = "";
        public static readonly string CopyrightText = "Copyright © 2003-2023 Contoso Inc.";

        public static readonly string CompanyFolderName = "Evritro";
        public static readonly string CompanyId = "com.evritro";
        public static readonly string BaseInstallPath = $"/Library/Application Support/{CompanyFolderName}";

        public static readonly string DefaultServerUrl = "https://garnodor.insights.example";
        public static readonly string SecurePrinterName = "Contoso Secure Printer";
    }
}
