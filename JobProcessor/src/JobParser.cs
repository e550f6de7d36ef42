/*
 * Builds a Job from a print job's XML and an optional printer XML. Elements are found by local
 * name among the root's direct children, ignoring namespaces, and missing elements read as null.
 * CreateJob fills in identity, user, printer with its machine and destination, and page counts. It
 * then runs the optional UserInfoProcessor hook and maps the document name to an application. The
 * trimming, OpenID email and SNMP helpers are not called by CreateJob; they work on a Job that has
 * already been built.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Turns the tracker's PrintJob XML and LogicalPrinter XML (the elements PrintProfiler's PrintJobInfo and
    /// LogicalPrinterInfo write) into a Job for the server. Called by BeaconServer.PostJob, the Mac
    /// JobSender and JobUploadProcessing. (ElteLix.PrintAgent's JobParser reads another job schema and stays out.)
    /// </summary>
    public static class JobParser
    {
        /// <summary>
        /// Applied after the job is built; its return value replaces the job's user.
        /// </summary>
        public static Func<User, User> UserInfoProcessor;

        /// <summary>
        /// Malformed XML makes XDocument.Parse throw, and a missing or malformed JobGuid makes
        /// Guid.Parse throw. A null or empty printerXml still yields a printer with the machine and
        /// an Unknown destination.
        /// </summary>
        public static Job CreateJob(string jobXml, string printerXml, DocumentNameMappings mappings = null, bool includeDiagnostics = false)
        {
            XElement jobRoot = XDocument.Parse(jobXml).Root;
            XElement printerRoot = string.IsNullOrEmpty(printerXml) ? null : XDocument.Parse(printerXml).Root;
            // Null when absent; GetContents then falls back to every default.
            XElement windowsPrintInfo = Child(jobRoot, "WindowsPrintInfo");

            var job = new Job
            {
                Identifier = Guid.Parse(Value(jobRoot, "JobGuid")),
                Source = Utilities.MacOS ? JobSource.Mac : JobSource.Windows,
                DocumentName = Value(jobRoot, "JobName"),
                User = new User
                {
                    Name = Value(jobRoot, "UserName"),
                    Domain = Value(jobRoot, "UserDomainName")
                },
                Printer = GetPrinter(printerRoot, Value(jobRoot, "MachineName")),
                Contents = GetContents(jobRoot, windowsPrintInfo)
            };

            // Parsed as xs:dateTime and converted to UTC. When the element is absent,
            // SubmittedTime keeps its default.
            var submitted = Value(jobRoot, "JobTimeUtc");
            if (!string.IsNullOrEmpty(submitted))
            {
                job.SubmittedTime = XmlConvert.ToDateTime(submitted, XmlDateTimeSerializationMode.Utc);
            }

            // Runs after the user is built and before the application mapping. A null return
            // leaves the job with no user.
            if (UserInfoProcessor != null)
            {
                job.User = UserInfoProcessor.Invoke(job.User);
            }

            // A null mappings argument leaves Application unset.
            MapDocumentNameToApplication(job, mappings);
            return job;
        }

        /// <summary>
        /// The name comes from the environment and the host name from DNS. GetPrinter replaces the
        /// name with the job XML's MachineName when one is present.
        /// </summary>
        public static Machine GetLocalMachine()
        {
            return new Machine
            {
                Name = Environment.MachineName,
                Hostname = Dns.GetHostName()
            };
        }

        /// <summary>
        /// The first mapping with a pattern that matches the document name names the application;
        /// without a match the mappings' Default is used. Returns whether a pattern matched.
        /// </summary>
        public static bool MapDocumentNameToApplication(Job job, DocumentNameMappings mapper)
        {
            if (mapper == null || job == null || job.DocumentName == null)
            {
                return false;
            }

            // Mappings are tried in order, and within one mapping any matching regex counts.
            // Mappings with null Regexes are skipped.
            var mapping = mapper.Mappings?.FirstOrDefault(m => m.Regexes != null && m.Regexes.Any(r => r.IsMatch(job.DocumentName)));
            if (mapping != null)
            {
                job.Application = new Application { Name = mapping.Name, Description = mapping.Description };
                return true;
            }

            // Default sets only a name, with no description, and the result stays false.
            if (!string.IsNullOrEmpty(mapper.Default))
            {
                job.Application = new Application { Name = mapper.Default };
            }
            return false;
        }

        /// <summary>
        /// Applies the data-privacy rules (JobTrimmer); a null protection leaves the job as it is.
        /// </summary>
        public static void TrimJob(Job job, InformationProtection protection, bool trimEmptyStrings = true)
        {
            if (job == null || protection == null)
            {
                return;
            }
            // trimEmptyStrings is passed to JobTrimmer unchanged.
            new JobTrimmer(protection, trimEmptyStrings).Trim(job);
        }

        /// <summary>
        /// Carries the OpenID login email over to the user before trimming, which clears the
        /// job-level field.
        /// </summary>
        public static void ApplyOpenIdEmail(Job job)
        {
            // Overwrites any email the user already has.
            if (job?.User != null && !string.IsNullOrEmpty(job.OpenIdLoginEmail))
            {
                job.User.Email = job.OpenIdLoginEmail;
            }
        }

        /// <summary>
        /// Queries a network printer by SNMP (Interop.AssetManagement) and fills Network.SNMP; a
        /// failed query is logged and leaves it unset.
        /// </summary>
        internal static void CollectSnmpInfo(Destination destination)
        {
            // The IP address is preferred over the host name. The query is skipped for non-network
            // destinations, when there is no address, or when SNMP is already set, so repeated
            // calls query at most once after a success.
            var network = destination?.Network;
            var address = network?.IPAddress ?? network?.Hostname;
            if (destination == null || destination.Type != DestinationType.Network || string.IsNullOrEmpty(address) || network.SNMP != null)
            {
                return;
            }

            try
            {
                var bag = new Interop.AssetManagement().GetInformationSnmp(address);
                if (bag != null)
                {
                    network.SNMP = Interop.AssetManagement.TransformToSnmp(bag);
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the job carries on without SNMP data.
                Logger.LogWarning("[JobParser.CollectSnmpInfo] SNMP query of {0} failed: {1}", address, e.Message);
            }
        }

        private static Printer GetPrinter(XElement root, string machineName)
        {
            var machine = GetLocalMachine();
            if (!string.IsNullOrEmpty(machineName))
            {
                machine.Name = machineName;
            }

            // These defaults keep Printer and Destination non-null even without printer XML.
            var printer = new Printer { Machine = machine, Destination = new Destination { Type = DestinationType.Unknown } };
            if (root == null)
            {
                return printer;
            }

            printer.Name = Value(root, "PrinterName");
            printer.DriverName = Value(root, "DriverName");
            printer.Destination = GetDestination(Value(root, "PortName"), Value(root, "ServerName"), Value(root, "ShareName"));
            return printer;
        }

        /// <summary>
        /// The first port decides: an IP address or host name (as in "IP_10.0.0.5" or
        /// "printer.example:9100") gives a network destination, LPTn/COMn/USBnnn a local one,
        /// FILE: a file destination and \\server\share a server share.
        /// </summary>
        private static Destination GetDestination(string portNames, string serverName, string shareName)
        {
            var port = (portNames ?? string.Empty).Split(',').Select(p => p.Trim()).FirstOrDefault() ?? string.Empty;
            // For a port such as \\srv\queue the host is srv; the share name comes from the
            // printer XML, not from the port.
            if (port.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return new Destination { Type = DestinationType.Network, ServerShare = new ServerShare { Server = new Server { Hostname = port.TrimStart('\\').Split('\\')[0] }, ShareName = shareName } };
            }
            if (port.Equals("FILE:", StringComparison.OrdinalIgnoreCase) || port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase))
            {
                return new Destination { Type = DestinationType.File };
            }
            // These prefix tests run before the host fallback, so a host name beginning with LPT,
            // COM or USB is taken as a local port.
            if (port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) || port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {
                return new Destination { Type = DestinationType.Local, Local = new Local { PortType = port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) ? LocalPortType.Parallel : LocalPortType.Serial } };
            }
            if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            {
                return new Destination { Type = DestinationType.Local, Local = new Local { PortType = LocalPortType.USB } };
            }

            // The IP_ prefix and any ":port" suffix are removed, so "printer.example:9100" becomes
            // printer.example.
            var host = port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? port.Substring(3) : port;
            host = host.Split(':')[0];
            // An empty port list ends here as Unknown.
            if (string.IsNullOrEmpty(host))
            {
                return new Destination { Type = DestinationType.Unknown };
            }
            // A parsable address is stored in its normalized form; anything else is stored as a
            // host name.
            return new Destination
            {
                Type = DestinationType.Network,
                Network = IPAddress.TryParse(host, out var ip)
                    ? new Network { IPAddress = ip.ToString() }
                    : new Network { Hostname = host }
            };
        }

        /// <summary>
        /// Copies and NUp are clamped to at least 1, and a missing page count gives zero for every
        /// count. For example, 5 pages, 2 copies, 2-up and duplex give sides (5+2-1)/2=3, sheets
        /// (3+1)/2*2=4 and pages 10. Color sends all pages to PagesColor, otherwise all go to
        /// PagesBW. An orientation of 2 means Landscape; anything else is Portrait.
        /// </summary>
        private static Contents GetContents(XElement jobRoot, XElement info)
        {
            int pages = Int(info, "JobInfoPages", 0);
            int copies = Math.Max(1, Int(info, "DevModeCopies", 1));
            int nUp = Math.Max(1, Int(info, "AttributeInfoPagesPerSide", 1));
            bool duplex = Int(info, "DevModeDuplex", 0) == 1;
            bool color = Int(info, "DevModeColor", 0) == 1;
            int sides = (pages + nUp - 1) / nUp;

            return new Contents
            {
                DataType = Value(jobRoot, "JobDataType"),
                PDL = Value(jobRoot, "JobDataType"),
                Duplex = duplex,
                NUp = nUp,
                Orientation = Int(info, "DevModeOrientation", 1) == 2 ? "Landscape" : "Portrait",
                PaperSize = Value(info, "DevModeFormName"),
                Source = Value(info, "DevModeDefaultSource"),
                Counts = new Counts
                {
                    Copies = copies,
                    Pages = pages * copies,
                    PagesColor = color ? pages * copies : 0,
                    PagesBW = color ? 0 : pages * copies,
                    Sheets = (duplex ? (sides + 1) / 2 : sides) * copies
                }
            };
        }

        /// <summary>
        /// A null node gives null, so lookups chain safely through missing parents.
        /// </summary>
        private static XElement Child(XElement node, string localName)
        {
            return node?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static string Value(XElement node, string localName)
        {
            return Child(node, localName)?.Value;
        }

        /// <summary>
        /// Missing, empty or non-integer text gives the default. For example, "2" gives 2, while
        /// "2.0" gives the default.
        /// </summary>
        private static int Int(XElement node, string localName, int defaultValue)
        {
            return int.TryParse(Value(node, localName), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }
    }
}
