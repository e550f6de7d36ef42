/*
 * Installs and removes the Windows print queue for secure printing. The port type comes from two
 * registry switches: either one forces a Standard TCP/IP port, and otherwise the queue uses an IPP
 * port whose name is the local IPP URL. The IPP port number is chosen lazily on first read and
 * then cached, so IppUrl returns the same value for both queue creation and removal. Queue
 * detection goes through SecurePrinter, and RemoveQueues finds queues by port name rather than by
 * printer name.
 */
using System;
using System.Linq;
using System.Printing;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace SecurePullPrint.Service.Windows
{
    /// <summary>
    /// The secure print queue on Windows: an IPP queue printing to the service's own IPP printer,
    /// or, where IPP printing is turned off, a Standard TCP/IP port on this machine.
    /// </summary>
    public class Printers : IPrinters
    {
        public const int DefaultIppPort = 6631;

        /// <summary>
        /// Name of the Standard TCP/IP port; it holds "SecurePrint" so SecurePrinter finds the
        /// queue on it.
        /// </summary>
        public const string SecurePrintTcpPortName = "EvritroIPPSecurePrintPort";

        private int ippPort;

        public bool IsPrintQueueInstalled => GetInstalledSecurePrintQueueInfo() != null;

        /// <summary>
        /// Picked once, from 6631 up, so the queue's URL stays the same while the service runs.
        /// </summary>
        public int IppPort
        {
            get
            {
                // Zero means no port has been chosen yet, so the search runs only on the first
                // read.
                if (this.ippPort == 0)
                {
                    this.ippPort = ServiceLocator.Services.FindAvailablePort(DefaultIppPort);
                }
                return this.ippPort;
            }
        }

        /// <summary>
        /// Reading this fixes IppPort if it is still unset, so the URL and the port share the one
        /// cached number.
        /// </summary>
        public string IppUrl => $"http://127.0.0.1:{IppPort}/ipp/print/SecurePrinter";

        public string SdpUrl => "SecureDeliveryPort";

        public PrinterPortType PrinterPortType =>
            ServiceLocator.Registry.IsIppClientDisabled() || ServiceLocator.Registry.IsPrintingOverHttpDisabled(null)
                ? PrinterPortType.Standard
                : PrinterPortType.Ipp;

        /// <summary>
        /// Errors are logged and swallowed, as for the Mac queue.
        /// </summary>
        public void CreateQueue()
        {
            Logger.Log("[Printers.CreateQueue] ...");
            try
            {
                if (IsPrintQueueInstalled)
                {
                    Logger.Log("[Printers.CreateQueue] Printer already exists");
                    return;
                }

                // The port type is read once here because each read queries the registry again,
                // and port creation and AddPrinter must agree on it.
                var portType = PrinterPortType;
                // For an IPP queue the port name is the URL itself, so no separate port is
                // created.
                var portName = IppUrl;
                if (portType == PrinterPortType.Standard)
                {
                    portName = SecurePrintTcpPortName;
                    NativePrinter.CreateTcpPort(portName);
                }

                var drivers = NativePrinter.GetLocalPrinterDriverNames();
                // If both class drivers are installed, the IPP one wins. If neither is installed,
                // the first driver listed is used, and an empty list throws into the catch below.
                var driver = new[] { "Microsoft IPP Class Driver", "Microsoft PS Class Driver" }.FirstOrDefault(drivers.Contains)
                    ?? drivers.FirstOrDefault()
                    ?? throw new InvalidOperationException("No printer driver installed.");

                NativePrinter.AddPrinter(Settings.SecurePrinterName, portType, portName, driver, comment: SR.PrinterComment);
                Logger.Log("[Printers.CreateQueue] Printer '{0}' created on '{1}' with '{2}'", Settings.SecurePrinterName, portName, driver);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[Printers.CreateQueue] Exception caught while installing queue - " + ex.Message);
            }
        }

        public void RemoveQueues()
        {
            Logger.Log("[Printers.RemoveQueues] Removing the Secure Pull Print queues...");
            try
            {
                // ToList takes a snapshot before any deletion starts. Each delete has its own try,
                // so one failure still lets the remaining printers on the IPP, TCP or SDP port be
                // removed.
                foreach (var printerName in NativePrinter.FindPrintersUsingPort(new[] { IppUrl, SecurePrintTcpPortName, SdpUrl }).ToList())
                {
                    try
                    {
                        NativePrinter.DeletePrinter(printerName);
                        Logger.Log("[Printers.RemoveQueues] Printer '{0}' deleted", printerName);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "[Printers.RemoveQueues] Cannot delete '{0}'", printerName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[Printers.RemoveQueues] Exception caught while listing queues - " + ex.Message);
            }
        }

        public PrintQueueInfo GetInstalledSecurePrintQueueInfo()
        {
            // The queue is disposed once its name and comment are copied out. A missing printer
            // yields null, which makes IsPrintQueueInstalled false.
            using (PrintQueue queue = SecurePrinter.GetInstalledSecurePrinter())
            {
                return queue == null ? null : new PrintQueueInfo { Name = queue.FullName, Description = queue.Comment };
            }
        }
    }
}
