using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Logical printer information for transport.
    /// </summary>
    internal class LogicalPrinterInfo
    {
        #region Fields

        private DriverInformation driver;
        private DateTime lastJobTime;
        private PrinterInformation printerInfo;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets the driver information for the printer.
        /// </summary>
        public DriverInformation Driver
        {
            get { return this.driver; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Create a logical printer information object.
        /// </summary>
        /// <param name="printerInfo">Printer information.</param>
        /// <param name="lastJobTime">Issuance time of the last job.</param>
        public LogicalPrinterInfo(PrinterInformation printerInfo, DateTime lastJobTime)
        {
            if (null == printerInfo)
            {
                throw new ArgumentNullException("printerInfo");
            }

            // Only the reference is stored; later changes to the printer object show up in the
            // XML.
            this.printerInfo    = printerInfo;

            this.lastJobTime    = lastJobTime;
            // Driver lookup runs once, at construction; if it fails, driver stays null and the
            // driver file elements are left out.
            GetDriverInformation();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Retrieves the driver information for this printer.
        /// </summary>
        private void GetDriverInformation()
        {
            try
            {
                this.driver = this.printerInfo.GetDriverInformation();
            }
            catch (Exception e)
            {
                Log.ReportError("Failed to retrieve driver information for printer '{0}', but will continue processing.  {1}", 
                    this.printerInfo.QualifiedPrinterName, e.Message);
                Log.ReportException(e);
            }
        }

        /// <summary>
        /// Replaces null strings with empty strings.
        /// </summary>
        /// <param name="s">String value.</param>
        /// <returns>Empty valued string if s is null, otherwise passes s through to the caller.</returns>
        private static string NullToEmpty(string s)
        {
            return ((null == s) ? string.Empty : s);
        }

        /// <summary>
        /// Write information to the Xml writer object for this job.
        /// </summary>
        /// <param name="xmlWriter">
        /// XML Writer stream to write to.
        /// </param>
        public void WriteXml(XmlWriter xmlWriter)
        {
            if (null == xmlWriter)
            {
                throw new ArgumentNullException("xmlWriter");
            }

            // <LogicalPrinter version="6.0">
            //   <FirstTransactionDate>date</FirstTransactionDate>
            //   <LastTransactionDate>date</LastTransactionDate>
            //   <PrinterName>name</PrinterName>
            //   <PortName>ports</PortName>
            //   <ShareName>share</ShareName>
            //   <ServerName>server</ServerName>
            //   <Location>location</Location>
            //   <Comments>comments</Comments>
            //   <Attributes>uint</Attributes>
            //   <ColorCapable>bool</ColorCapable>
            //   <DriverName>name</DriverName>
            //   <DriverFileName>file</DriverFileName>
            //   <DriverDataFileName>file</DriverDataFileName>
            //   <PrintProcessorName>name</PrintProcessorName>
            // </LogicalPrinter>

            xmlWriter.WriteStartElement(NamespaceConstants.LogicalPrinterElementName, NamespaceConstants.LogicalPrinter);
            xmlWriter.WriteAttributeString("Version", NamespaceConstants.LogicalPrinterSchemaVersion60);

            // Both dates get the same last job time, so First and Last are equal for every printer
            // written here.
            xmlWriter.WriteElementString("FirstTransactionDate", XmlConvert.ToString(this.lastJobTime, XmlDateTimeSerializationMode.Local));
            xmlWriter.WriteElementString("LastTransactionDate", XmlConvert.ToString(this.lastJobTime, XmlDateTimeSerializationMode.Local));

            // In a cluster environment, use the fully qualified printer name, e.g. server\printer.
            if (ClusterInformation.IsClusterServer)
            {
                xmlWriter.WriteElementString("PrinterName", this.printerInfo.QualifiedPrinterName);
            }
            else
            {
                xmlWriter.WriteElementString("PrinterName", this.printerInfo.UnqualifiedPrinterName);
            }

            // Ports are joined with commas and no spaces; no ports gives an empty element.
            List<string> portNames = new List<string>(this.printerInfo.PortNames);
            xmlWriter.WriteElementString("PortName", string.Join(",", portNames.ToArray()));

            // shares are always uppercase
            string shareName = string.Empty;
            // The share name is written only when the Shared attribute is set, otherwise the
            // element is empty.
            if ((PrinterAttributes.Shared == (this.printerInfo.Attributes & PrinterAttributes.Shared)))
            {
                shareName = this.printerInfo.ShareName.ToUpperInvariant();
            }
            xmlWriter.WriteElementString("ShareName", shareName);

            // Upper-cased so the server compares server names without regard to case.
            string serverName = NullToEmpty(this.printerInfo.ServerName).ToUpperInvariant();
            xmlWriter.WriteElementString("ServerName", serverName);

            xmlWriter.WriteElementString("Location", NullToEmpty(this.printerInfo.Location));

            // Replace carriage returns and line feeds with spaces in the comment.
            string comments = NullToEmpty(this.printerInfo.Comment).Replace('\r', ' ').Replace('\n', ' ');
            xmlWriter.WriteElementString("Comments", comments);

            // Written as a signed int, so flag values with the high bit set appear negative.
            xmlWriter.WriteElementString("Attributes", XmlConvert.ToString((int)this.printerInfo.Attributes));

            xmlWriter.WriteElementString("ColorCapable", XmlConvert.ToString(this.printerInfo.ColorCapable));

            xmlWriter.WriteElementString("DriverName", NullToEmpty(this.printerInfo.DriverName));
            if (null != this.driver)
            {
                xmlWriter.WriteElementString("DriverFileName", this.driver.DriverPath);
                // Only the file name of the data file is sent, while DriverFileName keeps the full
                // driver path.
                xmlWriter.WriteElementString("DriverDataFileName", Path.GetFileName(this.driver.DataFile));
            }

            xmlWriter.WriteElementString("PrintProcessorName", NullToEmpty(this.printerInfo.PrintProcessor));

            xmlWriter.WriteEndElement(); //    </LogicalPrinter>
        }

        #endregion Methods
    }
}
