using System;
using System.Collections.Generic;
using System.Globalization;

using ElteLix.Library;
using ElteLix.SecureRelease.Library.Logging;
using ElteLix.SecureRelease.Library.Resources;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Represents a printer that is secured by the Secure Release Suite.
    /// </summary>
    public class SecurePortPrinter : PrinterInformation
    {
        /// <summary>
        /// Creates an instance of the <see cref="SecurePortPrinter"/> class.
        /// </summary>
        /// <param name="printerName">The name of the printer.</param>
        /// <exception cref="ArgumentException">The printer name does not reference a printer associated with a Secure Port.</exception>
        public SecurePortPrinter(string printerName) : base(printerName, ListPrinterOptions.ListAttributes | ListPrinterOptions.ListPortProperties)
        {
            // Only printers that already have at least one Secure Port can be wrapped by name.
            if (!SecurePrinters.ContainsSecurePort(PortNames))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Strings.PrinterNotASecurePortPrinter, RawPrinterName));
            }
        }

        /// <summary>
        /// No Secure Port check is made here; callers in this library pass printers they have
        /// already checked or are about to secure.
        /// </summary>
        internal SecurePortPrinter( PrinterInformation printerInformation) : base( printerInformation)
        {
        }

        /// <summary>
        /// Reads a list of the original port names assigned to the printer before it became secured.
        /// </summary>
        /// <returns>The list of port names assigned to the printer before it became secured.</returns>
        public IList<string> ReadOriginalPort()
        {
            var originalPort = new List<string>();
            // The ports are stored as one comma-separated value; for example "IP_10,LPT1:" gives
            // two entries. A missing or empty value gives an empty list.
            var portList = ReadStringPrinterData("ElteLix\\SecureRelease", "OriginalPortNames");
            
            if (!string.IsNullOrEmpty(portList))
            {
                originalPort.AddRange( portList.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries));
            }

            return originalPort;
        }
        
        /// <summary>
        /// Gets the print group name for the printer.
        /// </summary>
        public string PrintGroup
        {
            get { return ReadStringPrinterData("ElteLix\\SecureRelease", "PrintGroup"); }
        }

        /// <summary>
        /// Gets whether the printer is actively secured by the Secure Release Suite.
        /// </summary>
        public bool Secured
        {
            get
            {
                var secure = ReadBooleanPrinterData("ElteLix\\SecureRelease", "Secured");
                // A missing or unreadable Secured value counts as not secured.
                return secure.HasValue ? secure.Value : false;
            }
        }
    }
}
