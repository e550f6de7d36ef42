using System.IO;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Local settings of the service.
    /// </summary>
    public static class Settings
    {
        public const string DefaultSecurePrinterName = "Secure Printer";

        public static string LogsFolder => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "Logs");

        /// <summary>
        /// The configured queue name, or the default one.
        /// </summary>
        public static string SecurePrinterName
        {
            get
            {
                var name = ServiceLocator.Registry?.SecurePrinterName;
                return string.IsNullOrEmpty(name) ? DefaultSecurePrinterName : name;
            }
        }
    }
}
