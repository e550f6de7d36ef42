using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

using ElteLix.Library;
using ElteLix.SecureRelease.Library.ExtensionMethods;
using ElteLix.SecureRelease.Library.Logging;
using ElteLix.SecureRelease.Library.Resources;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Provides methods for working with printers that are secured by the Secure Release Suite.
    /// </summary>
    public static class SecurePrinters
    {
        private static void AssignAttributes( PrinterInformation printer)
        {
            // Clears only the keep-printed-jobs and work-offline flags and leaves all other
            // attributes as they are.
            printer.Attributes &= ~(PrinterAttributes.KeepPrintedJobs | PrinterAttributes.WorkOffline);
        }

        private static void AssignPrinterRegistryValues( PrinterInformation printer, string printGroup)
        {
            printer.WritePrinterData( "ElteLix\\SecureRelease", "PrintGroup", printGroup);
            printer.WritePrinterData( "ElteLix\\SecureRelease", "Secured", true);
        }

        private static void AssignSecurePort( PrinterInformation printer)
        {
            // The original ports must be recorded before the port list is cleared, or they would
            // be lost.
            RecordOriginalPort( printer);
            printer.PortNames.Clear();

            var securePortNames = GetSecurePortNames();
            
            foreach( var downLevelPort in securePortNames)
            {
                printer.PortNames.Add( downLevelPort);
            }
        }

        /// <summary>
        /// Checks whether a port is a Secure Port.
        /// </summary>
        /// <param name="portNames">A list of port names to check.</param>
        /// <returns>true if the port is a Secure Port; otherwise, false.</returns>
        public static bool ContainsSecurePort(IList<string> portNames)
        {
            // Reads the port list from the spooler on every call; use the other overload inside
            // loops.
            return ContainsSecurePort(portNames, GetSecurePortNames());
        }

        /// <summary>
        /// Checks whether a port is a Secure Port.
        /// </summary>
        /// <param name="portNames">A list of port names to check.</param>
        /// <param name="securePortNames">A list of known secure port names.</param>
        /// <returns>true if the port is a Secure Port; otherwise, false.</returns>
        /// <remarks>
        /// This overload is useful if calling this method multiple times to prevent needing to gather all of the Secure Ports from the registry each time.
        /// </remarks>
        public static bool ContainsSecurePort( IList<string> portNames, IList<string> securePortNames)
        {
            foreach( var portName in portNames)
            {
                foreach( var securePortName in securePortNames)
                {
                    // Port names are compared ordinally, so letter case must match exactly.
                    if (string.CompareOrdinal( portName, securePortName) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Gets a list of the Secure Port names on this server.
        /// </summary>
        /// <returns>An <see cref="IList{T}"/> containing the port names.</returns>
        public static IList<string> GetSecurePortNames()
        {
            var portNames = new List<string>();
            // On a cluster, the cluster's ports are listed instead of the local ones.
            var portInformationList = new List<PortInformation> ( ClusterInformation.IsClusterServer ? PrinterInformation.ListClusterPorts() : PrinterInformation.ListPorts()); 

            foreach( var portInformation in portInformationList)
            {
                // A port counts as a Secure Port only when its monitor name matches this exact
                // text.
                if ( portInformation.MonitorName == "ElteLix Secure Release Port")
                {
                    portNames.Add( portInformation.PortName);
                }
            }

            return portNames;
        }

        /// <summary>
        /// Gets a function useful for listing all printers that are securable by the Secure Release Suite.
        /// </summary>
        /// <returns>A function useful for listing all printers that are securable by the Secure Release Suite.</returns>
        public static Func<IEnumerable<PrinterInformation>> GetSecurableQueues()
        {
            return ListSecurablePrinterInformation;
        }
        
        /// <summary>
        /// Gets a list of printers that are associated with a Secure Port monitor.
        /// </summary>
        /// <param name="securedOnly">Indicates whether to get only actively secured printers or all printers associated with Secure Ports.</param>
        /// <returns>A list of printers that are associated with a Secure Port monitor.</returns>
        public static IEnumerable<SecurePortPrinter> GetSecurePortPrinters(bool securedOnly)
        {
            var securePortNames = GetSecurePortNames();

            // Select all the printers with at least one port that's in securePortNames, then convert them to SecurePortPrinter
            var printers = from p in GetSecurableQueues()()
                           where ContainsSecurePort(p.PortNames, securePortNames)
                           select new SecurePortPrinter(p);

            // find either all Secure Port printers or only the ones that appear secured
            return securedOnly ? from p in printers where p.Secured select p : printers;
        }

        private static bool IsMobilePrintPort(PrinterInformation printerInfo)
        {
            try
            {
                // Any failure to open or query the port counts as not a mobile print port, so that
                // printer stays in the list.
                using (var xcvPort = printerInfo.OpenXcvPort())
                {
                    return xcvPort.IsMobilePrintPort();
                }
            }
            catch (Exception){}

            return false;
        }

        /// <summary>
        /// Lists the printers on this server that are securable by the Secure Release Suite; printers using a mobile print port are excluded.
        /// </summary>
        /// <returns>A list of securable printers.</returns>
        public static IEnumerable<PrinterInformation> ListSecurablePrinterInformation()
        {
            const ListPrinterOptions options = ListPrinterOptions.ListAttributes | ListPrinterOptions.ListPortProperties;

            var errorHandler = new ListPrinterInformationErrorHandler(PrinterInformation.ListPrinterInformationErrorLogException);
            var allPrinters = ClusterInformation.IsClusterServer ? PrinterInformation.ListClusterPrinterInformation(options, errorHandler) : PrinterInformation.ListLocalPrinterInformation(options, errorHandler);
            
            // Filtering happens lazily, so each port is opened only while the result is being
            // enumerated.
            return from p in allPrinters where !IsMobilePrintPort(p) select p;
        }

        private static void NotifyPrinterState(PrinterInformation printer, bool secured)
        {
            try
            {
                // Notify the port monitor that the printer state has changed
                using (var xcvPort = printer.OpenXcvPort())
                {
                    xcvPort.NotifyPrinterState(new SecureReleasePrinterState()
                    {
                        Name = printer.RawPrinterName,
                        Secured = secured
                    });
                }
            }
            catch (Win32Exception e)
            {
                // A failed notification is only logged; the printer change has already been saved.
                LogTracer.TraceErrorEntry(LogComponents.SecurePrinters, "Failed to notify the Secure Port of the printer state for printer '{0}'. {1}", printer.RawPrinterName, e.Message);
            }
        }
        
        private static void RecordOriginalPort( PrinterInformation printer)
        {
            // Reading an empty list plus finding no Secure Port now means the printer is being
            // secured for the first time.
            var originalPortName = new SecurePortPrinter( printer).ReadOriginalPort();

            // We can be called to assign the secure port multiple times
            // This check causes us to record the original port just once (before we set it the first time)
            if (originalPortName.Count == 0 && !ContainsSecurePort( printer.PortNames))
            {
                // Writing again when the printer already holds a Secure Port would overwrite the
                // real original ports with the secure ones.
                printer.WritePrinterData( "ElteLix\\SecureRelease", "OriginalPortNames", string.Join( ",", printer.PortNames.ToArray() ) );
            }
        }
        
        private static void RemovePrinterPort( PrinterInformation printer, IList<string> originalPort)
        {
            printer.PortNames.Clear();
            
            // the original port can never contain a Secure Port
            foreach( var port in originalPort)
            {
                printer.PortNames.Add( port);
            }

            var saved = false;

            try
            {
                // Saving with an empty port list is skipped; it goes to the fallback below
                // instead.
                if ( 0 < printer.PortNames.Count)
                {
                    LogTracer.TraceEntry( LogComponents.SecurePrinters, "Restoring original port(s).");

                    printer.Save(); // this needs to be here on its own in case we're talking to a printer that was never secured and has an empty registry tree
                    saved = true;
                }
            }
            catch(PSException e)
            {
                var originalPortList = string.Join( ",", originalPort.ToArray());
                
                LogTracer.TraceErrorEntry( LogComponents.SecurePrinters, e, "Failed to restore the original port '{0}' for queue '{1}': {2}", originalPortList, printer.QualifiedPrinterName, e.Message);

                if (e.InnerException != null)
                {
                    LogTracer.TraceErrorEntry( LogComponents.SecurePrinters, e.InnerException);
                }
            }

            // Reaching this point means there were no original ports or the save failed. The queue
            // is deleted on a cluster, or moved to LPT1: otherwise, so it never has zero ports.
            if ( !saved)
            {
                // DCOM or the local spooler service will not allow a queue to have 0 ports (generic monitor)
                
                if (ClusterInformation.IsClusterServer)
                {
                    LogTracer.TraceEntry( LogComponents.SecurePrinters, "Deleting cluster printer.");

                    // on the cluster, just delete this printer
                    if (!printer.DeletePrinter())
                    {
                        LogTracer.TraceEntry( LogComponents.SecurePrinters, "Failed to delete cluster printer: {0}", new Win32Exception( Marshal.GetLastWin32Error()).Message);
                    }
                }
                else
                {
                    LogTracer.TraceEntry( LogComponents.SecurePrinters, "Resetting port to LPT1:.");

                    printer.PortNames.Clear();
                    printer.PortNames.Add( "LPT1:");
                    // A PSException from this save is not caught and reaches the caller.
                    printer.Save();
                }
            }
        }

        private static void RemovePrinterRegistryValues(PrinterInformation printer)
        {
            const bool suppressErrors = true;

            // Errors are suppressed so that values that are already missing do not stop the
            // unsecure step.
            printer.DeletePrinterData("ElteLix\\SecureRelease", "Secured", suppressErrors);
            printer.DeletePrinterData("ElteLix\\SecureRelease", "Delegation", suppressErrors);
            printer.DeletePrinterData("ElteLix\\SecureRelease", "PrintGroup", suppressErrors);
            printer.DeletePrinterData("ElteLix\\SecureRelease", "OriginalPortNames", suppressErrors);

            // delete the Secure Release key since it will now be empty

            printer.DeletePrinterDataIfKeyEmpty("ElteLix\\SecureRelease", suppressErrors);

            // also try to delete the parent key if it's empty.  if there are
            // other tools in this name space, this won't do anything bad

            printer.DeletePrinterDataIfKeyEmpty( "ElteLix", suppressErrors);
        }

        /// <summary>
        /// Secures a printer.
        /// </summary>
        /// <param name="printerName">The name of the printer to secure.</param>
        /// <param name="printGroup">The print group name for the printer.</param>
        /// <returns>A <see cref="SecurePortPrinter"/> instance representing the now secured printer.</returns>
        /// <exception cref="ArgumentNullException">printGroup is a null reference.</exception>
        /// <exception cref="ArgumentException">The print group name is or printer name do not reference valid objects.</exception>
        public static SecurePortPrinter SecurePrinter(string printerName, string printGroup)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("printerName", printerName);

            return SecurePrinter( PrinterInformation.GetPrinterInformation( printerName), printGroup);
        }

        /// <summary>
        /// Secures a printer.
        /// </summary>
        /// <param name="printer">The printer to secure.</param>
        /// <param name="printGroup">The print group name for the printer.</param>
        /// <returns>A <see cref="SecurePortPrinter"/> instance representing the now secured printer.</returns>
        /// <exception cref="ArgumentNullException">printer or printGroup is a null reference.</exception>
        /// <exception cref="ArgumentException">The print group name is or printer name do not reference valid objects.</exception>
        /// <exception cref="PSException">The printer information has been modified since its related information was retrieved.</exception>
        public static SecurePortPrinter SecurePrinter(PrinterInformation printer, string printGroup)
        {
            ArgumentValidator.ValidateArgumentNotNull("printer", printer);
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("printGroup", printGroup);

            LogTracer.TraceEntry( LogComponents.SecurePrinters, "Securing the printer '{0}' in the print group '{1}'.", printer.RawPrinterName, printGroup);
            
            // The attribute, port and registry changes are made in memory only until the single
            // Save below.
            AssignAttributes( printer);
            AssignSecurePort( printer);
            AssignPrinterRegistryValues( printer, printGroup);
            
            printer.Save();

            // The port monitor is told only after the save succeeds; a failed save throws before
            // this line.
            NotifyPrinterState( printer, true);

            return new SecurePortPrinter( printer);
        }

        /// <summary>
        /// Unsecures a printer.
        /// </summary>
        /// <param name="printerName">The name of the printer to unsecure.</param>
        /// <returns>A <see cref="SecurePortPrinter"/> instance representing the now unsecured printer.</returns>
        /// <exception cref="PSException">The printer is a generic monitor printer and the printer cannot be successfully restored to a usable state.</exception>
        public static SecurePortPrinter UnsecurePrinter(string printerName)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("printerName", printerName);
            
            var securedPrinter = new SecurePortPrinter( printerName);

            UnsecurePrinter( securedPrinter);

            return securedPrinter;
        }

        /// <summary>
        /// Unsecures a printer.
        /// </summary>
        /// <param name="printer">The printer to unsecure.</param>
        /// <exception cref="ArgumentNullException">printer is a null reference.</exception>
        /// <exception cref="PSException">The printer is a generic monitor printer and the printer cannot be successfully restored to a usable state.</exception>
        public static void UnsecurePrinter(SecurePortPrinter printer)
        {
            ArgumentValidator.ValidateArgumentNotNull("printer", printer);
            
            LogTracer.TraceEntry( LogComponents.SecurePrinters, "Unsecuring the printer '{0}'.", printer.RawPrinterName);
            
            // The original ports must be read before the registry values, which hold them, are
            // deleted.
            var originalPort = printer.ReadOriginalPort();

            RemovePrinterRegistryValues( printer);
            RemovePrinterPort( printer, originalPort);

            // This runs only if restoring the port did not throw.
            NotifyPrinterState( printer, false);
        }
    }
}
