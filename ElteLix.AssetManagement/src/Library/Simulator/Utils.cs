using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Ionic.Zip;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Library.WebCrawl;

namespace ElteLix.AssetManagement.Library.Simulator
{
    public sealed class Utils
    {
        /// <summary>
        /// Return oid root
        /// </summary>
        public static ObjectIdentifier SNMPWalkOID
        {
            get { return new ObjectIdentifier(1, 3, 6, 1); /*1.3.6.1.*/}
        }

        /// <summary>
        /// Performs SNMP device walk and creates walk file
        /// </summary>
        /// <param name="fileName">Name of file to be created</param>
        /// <param name="ipAddr">IP Address of device</param>
        /// <param name="port">SNMP port of device</param>
        /// <param name="community">SNMP community string</param>
        /// <param name="timeoutMilliseconds">Message receive timeout in milliseconds</param>
        /// <param name="cts">CancellationTokenSource for cancelling Snmp thread</param>
        /// <returns></returns>
        public static bool CreateSnmpWalkFile(string fileName, IPAddress ipAddr, int port, string community, int timeoutMilliseconds, CancellationTokenSource cts)
        {
            bool success = false;
            IPEndPoint device = new IPEndPoint(ipAddr, port);

            // The whole walk is collected before anything is written, so a walk that returns
            // nothing creates no file and the method returns false. Errors from the walk propagate
            // to the caller.
            var result = Messenger.Walk(device, SNMPWalkOID, cts, community, timeoutMilliseconds).ToList();

            if (result != null && result.Count > 0)
            {
                using (BinaryWalkRecorder recorder = new BinaryWalkRecorder(fileName))
                {
                    foreach (var variable in result)
                    {
                        recorder.Write(variable);
                    }

                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Performs Web crawl and creates walk file
        /// </summary>
        /// <param name="fileName">Name of file to be created</param>
        /// <param name="ipAddr">IP Address of device</param>
        /// <param name="port">Web port number</param>
        /// <param name="config">The web crawl configuration</param>
        /// <param name="cts">CancellationTokenSource for cancelling Crawl thread</param>
        /// <returns></returns>
        public static bool CreateWebCrawlFile(string fileName, IPAddress ipAddr, int port, WebCrawlConfig config, System.Threading.CancellationTokenSource cts)
        {
            // The zip is opened by name and saved back to the same file, so entries are added to
            // whatever the file already holds.
            using (ZipFile zipFile = new ZipFile(fileName))
            {
                WebCrawl(zipFile, ipAddr, port, config, cts);
                zipFile.Save();
            }

            // Always true: crawl failures are only logged inside WebCrawl, and only cancellation
            // escapes as an exception.
            return true;
        }

        /// <summary>
        /// Perform SNMP and Web Crawl of device and insert results into file
        /// </summary>
        /// <param name="outputStream">The stream to write output to</param>
        /// <param name="ipAddr">The IP address for the device</param>
        /// <param name="snmpPort">The SNMP port to communicate on</param>
        /// <param name="webPort">The Web port to communicate on</param>
        /// <param name="community">The community string to use</param>
        /// <param name="snmpTimeoutMilliseconds">The SNMP timeout (per request) (in milliseconds)</param>
        /// <param name="webConfig">The web crawl configuration</param>
        /// <param name="cts">The cancellation token</param>
        public static void DeviceWalk(Stream outputStream, IPAddress ipAddr, int snmpPort, int webPort, string community, int snmpTimeoutMilliseconds, WebCrawlConfig webConfig, System.Threading.CancellationTokenSource cts)
        {
            // Built in memory and written to the caller's stream in one save, so a cancellation
            // thrown before the save leaves nothing written.
            using (ZipFile zipFile = new ZipFile())
            {
                // The walk runs before the crawl. A failed walk is only logged and the crawl still
                // runs, but a cancellation from either step skips the save.
                SnmpWalk(zipFile, ipAddr, snmpPort, community, snmpTimeoutMilliseconds, cts);
                WebCrawl(zipFile, ipAddr, webPort, webConfig, cts);
                zipFile.Save(outputStream);
            }
        }

        #region SNMP Walk and Processing

        /// <summary>
        /// Do SNMP Walk on device and insert results into store
        /// </summary>
        /// <param name="zipFile">The Zipfile instance to write to</param>
        /// <param name="ip">The IP Address of the device</param>
        /// <param name="snmpPort">The SNMP port of the device</param>
        /// <param name="community">The community string to use</param>
        /// <param name="snmpTimeoutMilliseconds">The timeout in milliseconds (per request)</param>
        /// <param name="cts">CancellationTokenSource for cancelling Snmp thread</param>
        static void SnmpWalk(ZipFile zipFile, IPAddress ip, int snmpPort, string community, int snmpTimeoutMilliseconds, System.Threading.CancellationTokenSource cts)
        {
            try
            {
                IPEndPoint device = new IPEndPoint(ip, snmpPort);

                // Not disposed here: DotNetZip reads an entry's stream during Save, so it has to
                // stay open until the zip is saved.
                MemoryStream outputStream = new MemoryStream();
                using (BinaryWalkRecorder recorder = new BinaryWalkRecorder(outputStream, true))
                {
                    foreach (var variable in Messenger.Walk(device, SNMPWalkOID, cts, community, snmpTimeoutMilliseconds))
                    {
                        recorder.Write(variable);
                    }
                }

                // Rewound so the entry is read from the first recorded byte rather than from the
                // end.
                outputStream.Position = 0;
                Logger.Log("[Utils.SnmpWalk] Successfully collected device walk (size={0}) from {1}.",
                    outputStream.Length, device);

                string filename = string.Format("{0}_Walk.dat", ip);
                zipFile.AddEntry(filename, outputStream);
            }
            catch (OperationCanceledException)
            {
                Logger.Log("Utils.SnmpWalk Operation Cancelled.");
                // Cancellation is rethrown so the caller stops; any other error only leaves the
                // walk entry out of the zip.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utils.SnmpWalk] Failed Web walk ({0}) with error:{1}", ip, ex.Message);
            }
        }

        /// <summary>
        /// Do Web Crawl on device and insert results into file
        /// </summary>
        /// <param name="zipFile">The Zipfile instance to write to</param>
        /// <param name="ip">The IP Address of the device</param>
        /// <param name="webPort">The Web port of the device</param>
        /// <param name="config">The web crawl configuration</param>
        /// <param name="cts">CancellationTokenSource for cancelling Crawl thread</param>
        static void WebCrawl(ZipFile zipFile, IPAddress ip, int webPort, WebCrawlConfig config,
            System.Threading.CancellationTokenSource cts)
        {
            try
            {
                var device = new IPEndPoint(ip, webPort);

                foreach (ScrapedUrlResponse response in Library.WebCrawl.WebCrawl.Crawl(device, config, cts))
                {
                    string filename = string.Format(@"{0}_Web\{1}", device.Address, response.Name);
                    zipFile.AddEntry(filename, response.Data);
                }

                // Logged only after the crawl has been fully enumerated.
                Logger.Log("[Utils.WebCrawl] Successfully collected device crawl {0}.", device);
            }
            catch (OperationCanceledException)
            {
                Logger.Log("[Utils.WebCrawl Operation Cancelled.");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Utils.WebCrawl] Failed Web crawl ({0}) with error:{1}", ip, ex.Message);
            }
        }

        #endregion
    }
}
