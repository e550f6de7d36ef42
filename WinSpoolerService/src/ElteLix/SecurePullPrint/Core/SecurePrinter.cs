/*
 * Picks one installed print queue whose port name marks it as a secure printer. It prefers the
 * queue whose full name equals Service.Settings.SecurePrinterName and otherwise takes the first
 * match. Every other queue is disposed here, so the caller owns the returned queue and must
 * dispose it.
 */
using System;
using System.Linq;
using Evritro.Mps.SecurePullPrint;
using System.Printing;
using System.IO.Ports;

namespace ElteLix.SecurePullPrint.Core
{
    public static class SecurePrinter
    {
        public static PrintQueue GetInstalledSecurePrinter()
        {
            using (var printServer = new PrintServer())
            {
                var allQueues = printServer.GetPrintQueues().ToArray();
                var securePrinters = allQueues
                    .Where(x => x.QueuePort?.Name?.IndexOf("secureprint", StringComparison.OrdinalIgnoreCase) > 0 ||
                                x.QueuePort?.Name == "SecureDeliveryPort")
                    .ToArray();

                PrintQueue result = null;
                try
                {
                    // SingleOrDefault throws if two matches share the configured name; result then
                    // stays null and the finally block disposes every queue.
                    result = securePrinters.Where(queue => queue.FullName == Service.Settings.SecurePrinterName).SingleOrDefault()
                             ?? securePrinters.FirstOrDefault();
                    return result;
                }
                finally
                {
                    foreach (var queue in allQueues)
                        if (queue != result)
                            queue.Dispose();
                }
            }
        }

        public static string GetInstalledSecurePrinterName()
        {
            // With no secure printer found, the name is null.
            using (var printQueue = GetInstalledSecurePrinter())
                return printQueue?.FullName;
        }
    }
}
