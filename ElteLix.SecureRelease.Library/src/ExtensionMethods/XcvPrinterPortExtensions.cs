using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using ElteLix.Library;
using ElteLix.SecureRelease.Library.Logging;

namespace ElteLix.SecureRelease.Library.ExtensionMethods
{
    /// <summary>
    /// Provides extension methods for the <see cref="XcvPrinterPort"/>.
    /// </summary>
    public static class XcvPrinterPortExtensions
    {
        /// <summary>
        /// Gets the state of the Secure Release server.
        /// </summary>
        /// <param name="xcvPrinterPort">The printer port to use.</param>
        /// <returns>The server state.</returns>
        public static SecureReleaseServerState GetServerState(
            this XcvPrinterPort xcvPrinterPort)
        {
            // The reply is read as two little-endian 32-bit integers: bytes 0 to 3 hold the status
            // and bytes 4 to 7 hold the HTTP port.
            byte[] data = new byte[8];

            xcvPrinterPort.RequestData("GetServerState", ref data);

            SecureReleaseServerState serverState = new SecureReleaseServerState();
            
            // The status value is cast without checking, so an unknown code becomes an enum value
            // with no name rather than an error.
            serverState.Status = (SecureReleaseStatus)BitConverter.ToInt32(data, 0);
            serverState.HttpPort = BitConverter.ToInt32(data, 4);
            
            return serverState;
        }

        /// <summary>
        /// Determines whether the port is a Evritro Mobile Print port.
        /// </summary>
        /// <param name="xcvPrinterPort">The printer port to use.</param>
        /// <returns><c>True</c> if the port is a Mobile Print port;
        /// otherwise <c>False</c>.</returns>
        public static bool IsMobilePrintPort(
            this XcvPrinterPort xcvPrinterPort)
        {
            return xcvPrinterPort.RequestDataAsBool("IsEvritroMobilePrintPort");
        }

        /// <summary>
        /// Determines whether the port is a Evritro secure port.
        /// </summary>
        /// <param name="xcvPrinterPort">The printer port to use.</param>
        /// <returns><c>True</c> if the port is a secure port;
        /// otherwise <c>False</c>.</returns>
        public static bool IsSecurePort(
            this XcvPrinterPort xcvPrinterPort)
        {
            return xcvPrinterPort.RequestDataAsBool("IsEvritroSecurePort");
        }

        /// <summary>
        /// Opens a new XCV port on the specified server.
        /// </summary>
        /// <param name="serverName">The name of the server.</param>
        /// <returns>The XCV port.</returns>
        public static XcvPrinterPort OpenSecureXcvPort(
            string serverName)
        {
            return new XcvPrinterPort(serverName, "EvritroSecurePort");
        }

        /// <summary>
        /// Notifies the monitor that the printer's secure print state has been changed.
        /// </summary>
        /// <param name="xcvPrinterPort">The secure port on which to make the call</param>
        /// <param name="printerState">The state of the printer</param>
        public static void NotifyPrinterState(this XcvPrinterPort xcvPrinterPort, SecureReleasePrinterState printerState)
        {
            StringBuilder stateBuilder = new StringBuilder();

            // The XML declaration is omitted so that only the PrinterState element is sent to the
            // monitor.
            using (XmlWriter writer = XmlWriter.Create(
                stateBuilder,
                new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("PrinterState");
                writer.WriteAttributeString("Version", "1.0");
                writer.WriteElementString("Name", printerState.Name);
                // The invariant culture keeps the Secured value the same on every machine locale.
                writer.WriteElementString("Secured", printerState.Secured.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }

            xcvPrinterPort.SendData("NotifyPrinterState", stateBuilder.ToString());
        }
    }
}
