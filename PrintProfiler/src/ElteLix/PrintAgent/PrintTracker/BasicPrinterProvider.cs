using System.Collections.Generic;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Retrieves the list of local attached printers.
    /// </summary>
    internal class BasicPrinterProvider : IPrinterProvider
    {
        #region Methods

        /// <summary>
        /// Get all local printers.
        /// </summary>
        /// <returns>Collection of local printer information objects.</returns>
        public ICollection<PrinterInformation> GetPrinters()
        {
            // Cluster printers are requested here as well, so this list can overlap with the
            // cluster provider's list.
            Log.ReportDebug(10, "[BasicPrinterProvider.GetPrinters] Using Basic Printer Provider to get printer list.");
            return PrinterInformation.ListLocalPrinterInformation(ListPrinterOptions.DetailLevel1 | ListPrinterOptions.IncludeClusterPrinters, PrinterInformation.ListPrinterInformationErrorLogException);
        }

        #endregion Methods
    }
}
