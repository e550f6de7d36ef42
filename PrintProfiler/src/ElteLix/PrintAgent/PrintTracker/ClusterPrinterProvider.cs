using System.Collections.Generic;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Retrieves the list of shared clustered printers.
    /// </summary>
    internal class ClusterPrinterProvider : IPrinterProvider
    {
        #region Methods

        /// <summary>
        /// Get all public cluster printers.
        /// </summary>
        /// <returns>A list of all public cluster printers.</returns>
        public ICollection<PrinterInformation> GetPrinters()
        {
            // Returns only cluster printers; any listing error is handed to the shared logging
            // handler rather than thrown here.
            return PrinterInformation.ListClusterPrinterInformation(ListPrinterOptions.DetailLevel1 | ListPrinterOptions.IncludeClusterPrinters, PrinterInformation.ListPrinterInformationErrorLogException);
        }

        #endregion Methods
    }
}
