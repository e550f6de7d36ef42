using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// In zero impact mode, writes one composite batch file for every printer every twelve hours,
    /// starting straight after construction.
    /// </summary>
    sealed class ZeroImpactPrinterProcessor : IDisposable
    {

        public ZeroImpactPrinterProcessor(string trackerSpoolDirectory, IPrinterProvider printerProvider)
        {
            // Validated first, so a bad directory throws before the timer starts and no timer is
            // left running.
            this.trackerSpoolDirectory = ValidateTrackerSpoolDirectory(trackerSpoolDirectory);
            this.printerProvider = printerProvider;

            xmlWriterSettings = JobBatchFileXmlWriterSettings();

            // Start polling for printers asynchronously
            timer = new Timer(OnTimer, null, 0, 720 * 60000);  // 720 min * 60,000 ms / minute
        }

        public void Dispose()
        {
            // Disposing the timer does not wait for a scan that is already running, so a scan can
            // finish after Dispose returns.
            if (null != timer)
            {
                timer.Dispose();
                timer = null;
            }
        }

        void OnTimer(object stateInfo)
        {
            // An I/O or access error while writing a batch file has already been logged and ends
            // only this scan; any other exception reaches the AppDomain's unhandled-exception handler.
            try
            {
                ScanAndRecordPrinters();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        void ScanAndRecordPrinters()
        {
            // Scan the print queues for new printers
            ElteLix.Library.Log.ReportDebug(ElteLix.Library.Log.DetailMedium, "[ZeroImpactPrinterProcessor.ScanAndRecordPrinters] Starting.");

            // The first printer whose file cannot be written stops the scan, because the exception
            // is rethrown and the remaining printers are skipped.
            foreach (ElteLix.Library.PrinterInformation printerInfo in printerProvider.GetPrinters())
            {
                WriteLogicalPrinterBatchFile(printerInfo);
            }

            ElteLix.Library.Log.ReportDebug(ElteLix.Library.Log.DetailMedium, "[ZeroImpactPrinterProcessor.ScanAndRecordPrinters] Finished.");
        }

        public static string ValidateTrackerSpoolDirectory(string trackerSpoolDirectory)
        {
            if (string.IsNullOrEmpty(trackerSpoolDirectory))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Resources.SR.ArgumentMustNotBeEmpty, "trackerSpoolDirectory"));
            }

            if (false == Directory.Exists(trackerSpoolDirectory))
            {
                throw new DirectoryNotFoundException(string.Format(CultureInfo.CurrentCulture, Resources.SR.ErrorDirectoryNotFound, trackerSpoolDirectory));
            }

            return trackerSpoolDirectory;
        }

        /// <summary>
        /// An XmlWriterSettings object that produces job batch files that are resonably neat and don't take up excessive disk space.
        /// </summary>
        public static XmlWriterSettings JobBatchFileXmlWriterSettings()
        {
            // UTF-16 encoding with no declaration and no indentation; a downstream reader has to
            // expect that encoding without a declaration.
            return new XmlWriterSettings() { Encoding = System.Text.Encoding.Unicode, Indent = false, OmitXmlDeclaration = true };
        }

        void WriteLogicalPrinterBatchFile(ElteLix.Library.PrinterInformation printerInfo)
        {
            ElteLix.Library.Log.ReportDebug(ElteLix.Library.Log.DetailMedium, "[ZeroImpactPrinterProcessor.WriteLogicalPrinterBatchFile] Printer '{0}'", printerInfo.QualifiedPrinterName);

            // *** There is no avoiding using a physical file here. We create the file with FileAccess.Write
            // *** and FileShare.None. This gives us write access to the file and prevents any other component
            // *** from opening the file while we still hold on to it.

            // Construct a unique name for the file
            string uniqueBaseTempFileName = Path.Combine(trackerSpoolDirectory, Guid.NewGuid().ToString());
            // A GUID name makes collisions practically impossible, and CreateNew below throws
            // instead of overwriting if a file with this name already exists.
            string tempFileName = uniqueBaseTempFileName + Resources.SR.ProfilerTempFileExtension;

            try
            {
                // Create the file with the temporary file extension to ensure we don't get any half-written documents
                using (var batchFileStream = File.Open(tempFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The writer is disposed before the stream, so everything is flushed before
                    // the file is closed and renamed.
                    using (XmlWriter writer = XmlWriter.Create(batchFileStream, xmlWriterSettings))
                    {
                        writer.WriteStartElement("CompositeBatch", "http://www.evritro.com/OutputManagement/CompositeBatch");
                        writer.WriteAttributeString("Composite", "true");
                        writer.WriteAttributeString("Version", "3.1");

                        writer.WriteStartElement("LogicalPrinterBatch", "http://www.evritro.com/OutputManagement/LogicalPrinterBatch");
                        writer.WriteAttributeString("Version", "3.1");

                        // The time is taken as UTC and then converted, so the stored timestamp is
                        // the server's local time.
                        LogicalPrinterInfo logicalPrinterInfo = new LogicalPrinterInfo(printerInfo, DateTime.UtcNow.ToLocalTime());
                        logicalPrinterInfo.WriteXml(writer);

                        writer.WriteEndElement();

                        writer.WriteStartElement("PrintJobBatch", "http://www.evritro.com/OutputManagement/PrintJobBatch");
                        writer.WriteAttributeString("Version", "3.1");
                        // An empty job batch is written because this mode records only printers,
                        // but the composite still contains both sections.
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }
                }

                // Move the temporary file to its complete file name
                string completeFileName = uniqueBaseTempFileName + Resources.SR.ProfilerCompositeBatchFileExtension;
                // The rename happens only after the file is closed, so anything picking up this
                // extension never sees a half-written batch.
                File.Move(tempFileName, completeFileName);
            }
            catch (Exception exception)
            {
                ElteLix.Library.Log.ReportError("An error occurred while writing the temporary composite batch file '{0}': {1}", tempFileName, exception.Message);
                ElteLix.Library.Log.ReportException(exception);
                // Removes the half-written temp file so it does not add to the count checked by
                // the temporary files fault test.
                ElteLix.Library.FileOperations.DeleteFileNoThrow(tempFileName);
                // Rethrow the exception
                throw;
            }
        }

        IPrinterProvider printerProvider;
        XmlWriterSettings xmlWriterSettings;
        string trackerSpoolDirectory;
        Timer timer;
    }
}
