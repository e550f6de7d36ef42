/*
 * Checks the XML the profiler writes about printers and print jobs. The first test runs a
 * ZeroImpactPrinterProcessor against a provider with one printer and reads back the composite
 * batch file it drops into the spool folder. The other two build jobs through TestSupport.Job,
 * write a PrintJobInfo to an XmlWriter and inspect the PrintJob element. Every expected value is
 * traced back to a field set on the native PRINTER_INFO_2, JOB_INFO_2 or DEVMODE structures, so
 * the tests show how raw spooler data is reshaped on its way into the XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using ElteLix.Library;
using Xunit;

namespace ElteLix.PrintAgent.PrintTracker.Tests
{
    public class BatchXmlTests
    {
        /// <summary>
        /// Namespaces of the LogicalPrinter and PrintJob elements, used to build the element names
        /// the assertions look up.
        /// </summary>
        static readonly XNamespace Lp = NamespaceConstants.LogicalPrinter;
        static readonly XNamespace Pj = NamespaceConstants.PrintJob;

        /// <summary>
        /// Printer source for the processor: each call returns a new one-element array holding the
        /// same printer description.
        /// </summary>
        class OnePrinterProvider : IPrinterProvider
        {
            public ICollection<PrinterInformation> GetPrinters()
            {
                return new[] { Laser() };
            }
        }

        /// <summary>
        /// Builds the one printer the batch test expects to see. Lower-case server and share names,
        /// a server-qualified printer name and a CR LF inside the comment let the assertions show
        /// how each field is normalised.
        /// </summary>
        static PrinterInformation Laser()
        {
            return TestSupport.Printer(new NativeMethods.PRINTER_INFO_2
            {
                pServerName = @"\\print01",
                pPrinterName = @"\\print01\Laser 5",
                pShareName = "laser5",
                pPortName = "IP_10.0.0.5,LPT1:",
                pDriverName = "Generic PCL",
                pLocation = "Floor 2",
                pComment = "next to\r\nthe lift",
                pPrintProcessor = "winprint",
                Attributes = (uint)(PrinterAttributes.Shared | PrinterAttributes.Local | PrinterAttributes.KeepPrintedJobs)
            }, true);
        }

        [Fact]
        public void ZeroImpactModeWritesACompositeBatchPerPrinter()
        {
            // A fresh folder under the temp path, removed with everything in it in the finally
            // block.
            var folder = TestSupport.NewFolder();
            try
            {
                string[] batches;
                // The processor runs only inside this using block, so the folder is polled while
                // it works and disposal stops it before the file is read.
                using (new ZeroImpactPrinterProcessor(folder, new OnePrinterProvider()))
                {
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    // Polls every 50 ms until at least one .combi file exists or 20 seconds have
                    // passed; on timeout batches is empty and Assert.Single below fails.
                    while ((batches = Directory.GetFiles(folder, "*.combi")).Length == 0 && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(50);
                    }
                }

                // Assert.Single also fails if more than one batch was written for the one printer.
                var batch = XDocument.Load(Assert.Single(batches)).Root;
                // No .tmp file may be left beside the finished batch.
                Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
                Assert.Equal(XName.Get("CompositeBatch", NamespaceConstants.CompositeBatch), batch.Name);
                Assert.Equal("true", (string)batch.Attribute("Composite"));
                // The batch file is named by a GUID.
                Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(batches[0]), out _));

                var printer = batch.Element(XName.Get("LogicalPrinterBatch", NamespaceConstants.LogicalPrinterBatch)).Element(Lp + "LogicalPrinter");
                Assert.Equal("6.0", (string)printer.Attribute("Version"));
                // The server prefix is cut from the printer name: \\print01\Laser 5 becomes Laser
                // 5.
                Assert.Equal("Laser 5", (string)printer.Element(Lp + "PrinterName"));
                Assert.Equal("IP_10.0.0.5,LPT1:", (string)printer.Element(Lp + "PortName"));
                // Share and server names come out in upper case: laser5 becomes LASER5 and
                // \\print01 becomes \\PRINT01.
                Assert.Equal("LASER5", (string)printer.Element(Lp + "ShareName"));
                Assert.Equal(@"\\PRINT01", (string)printer.Element(Lp + "ServerName"));
                // CR and LF are each replaced by a space, so "next to\r\nthe lift" becomes "next
                // to  the lift" with two spaces.
                Assert.Equal("next to  the lift", (string)printer.Element(Lp + "Comments"));
                // Taken from the colorCapable argument passed to TestSupport.Printer, not from the
                // printer attributes.
                Assert.Equal("true", (string)printer.Element(Lp + "ColorCapable"));
                Assert.Equal("Generic PCL", (string)printer.Element(Lp + "DriverName"));
                Assert.Equal("winprint", (string)printer.Element(Lp + "PrintProcessorName"));
                // No jobs were captured, so the PrintJobBatch element is present but empty.
                Assert.Empty(batch.Element(XName.Get("PrintJobBatch", NamespaceConstants.PrintJobBatch)).Elements());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CapturedJobIsDescribedInThePrintJobXml()
        {
            // The expected submit time; the SYSTEMTIME below carries the same fields, and the job
            // time is read back as UTC.
            var submitted = new DateTime(2026, 12, 18, 3, 4, 5, DateTimeKind.Utc);
            var devMode = new DevMode
            {
                Fields = DevModeFields.Copies | DevModeFields.Duplex | DevModeFields.Color | DevModeFields.PrintQuality,
                Copies = 3,
                Duplex = 3,   // DMDUP_HORIZONTAL: duplex, short-edge (tumble)
                Color = 1,    // DMCOLOR_MONOCHROME
                PrintQuality = -4
            };
            // The DEVMODE above is copied to native memory and linked to the job as the spooler
            // would hand it over.
            var job = TestSupport.Job(@"\\print01\Laser 5", new NativeMethods.JOB_INFO_2
            {
                JobId = 42,
                pPrinterName = "Laser 5",
                pUserName = "alice",
                pDocument = "Quarterly report.docx",
                pDatatype = "RAW",
                Status = (uint)PrintJobStatus.Printed,
                TotalPages = 4,
                PagesPrinted = 0,
                Size = 1025,
                Submitted = new NativeMethods.SYSTEMTIME { wYear = 2026, wMonth = 12, wDay = 18, wHour = 3, wMinute = 4, wSecond = 5 }
            }, devMode);
            // The same GUID names the spool file and is expected back as JobGuid.
            var guid = Guid.NewGuid();

            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
            {
                new PrintJobInfo(job, "/spool/" + guid + ".spl", guid).WriteXml(writer);
            }
            // The child elements carry no prefix, so they are in the PrintJob namespace too.
            var printJob = XElement.Parse(text.ToString());

            Assert.Equal(Pj + "PrintJob", printJob.Name);
            Assert.Equal("7.4", (string)printJob.Attribute("Version"));
            Assert.Equal(guid.ToString(), (string)printJob.Element(Pj + "JobGuid"));
            Assert.Equal("alice", (string)printJob.Element(Pj + "UserName"));
            // Parsing and then converting to UTC makes the check independent of the offset the
            // writer puts into the text.
            Assert.Equal(submitted, DateTime.Parse((string)printJob.Element(Pj + "JobTimeUtc")).ToUniversalTime());
            // The Size of 1025 lies one byte past 1024, and the expected JobSize of 2 pins how the
            // writer reports a size just over that boundary.
            Assert.Equal("2", (string)printJob.Element(Pj + "JobSize"));
            Assert.Equal("Quarterly report.docx", (string)printJob.Element(Pj + "JobName"));
            Assert.Equal("RAW", (string)printJob.Element(Pj + "JobDataType"));

            var info = printJob.Element(Pj + "WindowsPrintInfo");
            // PagesPrinted is 0, so the page count comes from TotalPages.
            Assert.Equal("4", (string)info.Element(Pj + "JobInfoPages"));
            Assert.Equal("3", (string)info.Element(Pj + "DevModeCopies"));
            // Duplex 3 becomes two flags, DevModeDuplex 1 and DevModeTumble 1.
            Assert.Equal("1", (string)info.Element(Pj + "DevModeDuplex"));
            Assert.Equal("1", (string)info.Element(Pj + "DevModeTumble"));
            // A Color of 1, set above as monochrome, is written as 0.
            Assert.Equal("0", (string)info.Element(Pj + "DevModeColor"));
            // The negative PrintQuality set above is written as 0.
            Assert.Equal("0", (string)info.Element(Pj + "DevModePrintQuality"));
            // PaperSize is not among the DEVMODE Fields, so no element is written for it.
            Assert.Null(info.Element(Pj + "DevModePaperSize"));
            Assert.Null(info.Element(Pj + "AttributeInfoPagesPerSide"));
        }

        [Fact]
        public void PartlyPrintedJobReportsThePagesPrinted()
        {
            // No DEVMODE this time, so only the JOB_INFO_2 fields reach the XML.
            var job = TestSupport.Job(@"\\print01\Laser 5", new NativeMethods.JOB_INFO_2
            {
                JobId = 43,
                pPrinterName = "Laser 5",
                Status = (uint)PrintJobStatus.Printed,
                TotalPages = 4,
                PagesPrinted = 2,
                Submitted = new NativeMethods.SYSTEMTIME { wYear = 2026, wMonth = 12, wDay = 18 }
            }, null);

            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
            {
                new PrintJobInfo(job, "/spool/job.spl", Guid.NewGuid()).WriteXml(writer);
            }

            var info = XElement.Parse(text.ToString()).Element(Pj + "WindowsPrintInfo");
            // With PagesPrinted 2 the count is 2 rather than TotalPages 4; together with the
            // previous test, where PagesPrinted was 0 and the count was 4, this shows which field
            // is chosen.
            Assert.Equal("2", (string)info.Element(Pj + "JobInfoPages"));
        }
    }
}
