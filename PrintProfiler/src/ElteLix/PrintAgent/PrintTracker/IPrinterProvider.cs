/*
 * Contract for listing printers as PrinterInformation objects.
 */
using System.Collections.Generic;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    interface IPrinterProvider
    {
        ICollection<PrinterInformation> GetPrinters();
    }
}
