/*
 * Turns a print job description and a printer description, both given as XML strings, into a Job
 * contract object for the host server. CreateJob parses both documents and fills the job from
 * helpers that each read one subtree. GetServer reads the server record and spooling timing,
 * GetDestination reads the logical printer's Destination element, and GetJobContents picks a
 * content source and hands page counting to ParseJobContents. Two public static hooks,
 * UserInfoProcessor and DeviceMonitoringProcessor, let other code rewrite the user and observe
 * capture results; they are shared by every call. After the job is built, CreateJob aligns network
 * addresses and then removes fields according to the InformationProtection level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts.Counter;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Converts a JobMessage into a Job (and any related data objects)
    /// to be sent to the Host Server.
    /// </summary>
    public static class JobParser
    {
        /// <summary>
        /// This hook is optional. When it is non-null, CreateJob replaces job.User with its return
        /// value, and as a static field it applies to every job parsed in the process.
        /// </summary>
        public static Func<User, User> UserInfoProcessor;
        /// <summary>
        /// This hook is called once per mapped local capture result, together with the spooling
        /// user name. While it is null, GetJobContents never reads that user name.
        /// </summary>
        public static Action<Contents, string> DeviceMonitoringProcessor;

        /// <summary>
        /// These are the namespaces of the job document (pj, jc), the printer document (pi) and its
        /// destination records (ds); lp is declared alongside them.
        /// </summary>
        private static XNamespace pj = "http://www.evritro.com/OutputManagement/PrintJob";
        private static XNamespace jc = "http://www.evritro.com/OutputManagement/JobContents";
        private static XNamespace lp = "http://www.evritro.com/OutputManagement/LogicalPrinter";
        private static XNamespace pi = "http://www.evritro.com/OutputManagement/PrinterInfo";
        private static XNamespace ds = "http://www.evritro.com/OutputManagement/Destination";

        public static Job CreateJob(string jobXml, string printerXml,
                                    DocumentNameMappings mappings = null,
                                    InformationProtection protection = null,
                                    bool includeDiagnostics = false,
                                    bool collectSnmpIfNeeded = false)
        {
            // XDocument.Parse throws on malformed XML. The job document must also have a Printout
            // root with an id attribute, or the initializer below throws a NullReferenceException.
            XDocument jobDoc = XDocument.Parse(jobXml);
            XDocument printerDoc = XDocument.Parse(printerXml);

            var job = new Job
            {
                Id = jobDoc.Element(pj + "Printout").Attribute("id").Value,
                Server = GetServer(jobDoc.Element(pj + "Printout")),
                Machine = GetLocalMachine(),
                Port = GetPortConfig(printerDoc.Element(pi + "LogicalPrinter")),
                Destination = GetDestination(printerDoc.Element(pi + "LogicalPrinter"), collectSnmpIfNeeded),
                ClientTimestamp = DateTime.UtcNow,
                Diagnostics = includeDiagnostics
                    ? GetDiagnostics(jobDoc.Element(pj + "Printout")
                        .Element(pj + "Spooling"))
                    : null,
                Contents = GetJobContents(jobDoc.Element(pj + "Printout"), includeDiagnostics)
            };

            // This runs before TrimJob, so the protection levels that null the user still remove
            // whatever the hook returned.
            if (UserInfoProcessor != null)
            {
                job.User = UserInfoProcessor.Invoke(job.User);
            }

            // This must run before TrimJob. The Disabled level sets Destination to null, and this
            // call reads Destination without a null check.
            EnforceConsistentNetworkAddresses(job.Destination);

            MapDocumentNameToApplication(job, mappings);

            TrimJob(job, protection);

            return job;
        }

       

        public static Machine GetLocalMachine()
        {
            return new Machine
            {
                Name = System.Net.Dns.GetHostName()
            };
        }

        public static bool MapDocumentNameToApplication(Job job,
            DocumentNameMappings mapper)
        {
            return false;
        }

        /// <summary>
        /// Disabled removes the user, contents, destination and diagnostics; Minimal keeps
        /// Destination and Diagnostics; Low keeps the user but drops the Upn and the content source
        /// found for NppDetect. A null protection, the Default level, or any level not listed in
        /// the switch leaves the fields unchanged, and the empty-StartTime cleanup below still
        /// runs.
        /// </summary>
        public static void TrimJob(Job job, InformationProtection protection,
            bool trimEmptyStrings = true)
        {
            if (protection != null && protection.Max != InformationProtection.Default)
            {
                if (job != null)
                {
                    switch (protection.Max)
                    {
                        case InformationProtection.Disabled:
                            job.Upn = null;
                            job.User = null;
                            job.Contents = null;
                            job.Destination = null;
                            job.Diagnostics = null;
                            break;

                        case InformationProtection.Minimal:
                            job.Upn = null;
                            job.User = null;
                            job.Contents = null;
                            break;

                        case InformationProtection.Low:
                            job.Upn = null;
                            // Low requires job.Contents and its NppDetect to be non-null, whereas
                            // the other two levels only assign.
                            job.Contents.NppDetect.JobContentsSource = null;
                            break;
                    }
                }
            }

            // Only the destination server's StartTime is cleaned. When its Hour is null or empty,
            // the whole TypedValue is dropped even if Minute was set; for example, Hour "" with
            // Minute "30" gives StartTime null.
            if (trimEmptyStrings && job != null && job.Destination != null
                && job.Destination.Server != null)
            {
                if (job.Destination.Server.StartTime != null)
                {
                    if (String.IsNullOrEmpty(job.Destination.Server.StartTime.Hour))
                        job.Destination.Server.StartTime = null;
                }
            }
        }

        /// <summary>
        /// Change the namespace of an element
        /// </summary>
        /// <param name="x">The element to me moved into the new namespace</param>
        /// <param name="ns">The new namespace</param>
        private static XElement ChangeNamespace(XElement x, XNamespace ns)
        {
            // Only element names and child elements are rebuilt, recursively; the attributes and
            // text content of x are not carried into the new element.
            return new XElement(ns + x.Name.LocalName, from el in x.Elements() select ChangeNamespace(el, ns));
        }

        /// <summary>
        /// Returns null when neither UserIdentification nor Annotations/UserInfo is present. Under
        /// UserIdentification, only IslocalUser "1" means local. In the fallback, a Key of
        /// "LocalUser" means local, and Annotations itself must exist or the lookup throws.
        /// </summary>
        private static bool? GetUserIsLocal(XElement root)
        {
            bool? isLocal = null;

            XElement userIdentityElement = root.Element(pj + "UserIdentification");

            if (userIdentityElement != null)
            {
                isLocal = GetValue(userIdentityElement, pj + "IslocalUser") == "1";
            }
            else
            {
                XElement annotationUserInfoElement = root.Element(pj + "Annotations")
                    .Element(pj + "UserInfo");

                if (annotationUserInfoElement != null)
                {
                    if (GetValue(annotationUserInfoElement, pj + "Key") == "LocalUser")
                    {
                        isLocal = true;
                    }
                    else
                    {
                        isLocal = false;
                    }
                }
            }

            return isLocal;
        }

        private static Contracts.Destination GetDestination(XElement root, bool collectSnmpInfoIfNeeded = false)
        {
            // These locals repeat the static pi and ds namespaces with the same URIs.
            XNamespace pi = "http://www.evritro.com/OutputManagement/PrinterInfo";
            XNamespace ds = "http://www.evritro.com/OutputManagement/Destination";

            // When root is null, this empty Destination is returned, though it still passes
            // through the SNMP step below.
            var destination = new Contracts.Destination();

            if (root != null)
            {
                destination.Vendor = GetValue(root, pi + "Vendor");
                destination.Model = GetValue(root, pi + "Model");
                destination.Nickname = GetValue(root, pi + "Nickname");
                // Only the text "1" yields Direct; a missing element or any other text yields
                // Network.
                destination.ConnectionType = GetValue(root, pi + "ConnectionType") == "1"
                    ? Contracts.ConnectionType.Direct
                    : Contracts.ConnectionType.Network;
                // GetValue tolerates a missing Print or Driver element and yields null for that
                // field.
                destination.WindowsConfigInfo = new WindowsConfigInfo
                {
                    DriverName = GetValue(root.Element(pi + "Print"), pi + "DriverName"),
                    PrintProcessor = GetValue(root.Element(pi + "Driver"), pi + "Environment")
                };


                XElement dest = root.Element(pi + "Destination");

                if (dest != null)
                {
                    XElement serverElement = dest.Element(ds + "Server");
                    if (serverElement != null)
                    {
                        destination.Server = new Server
                        {
                            StartTime = new Contracts.TypedValue
                            {
                                Hour = GetValue(serverElement, ds + "StartTimeHour"),
                                Minute = GetValue(serverElement, ds + "StartTimeMinutes"),
                                Second = null
                            },
                            Address = GetValue(serverElement, ds + "Address"),
                        };
                    }
                    XElement targetElement = dest.Element(ds + "Target");

                    if (targetElement != null)
                    {
                        // Type defaults to 0 and PortNumber to 9100 when the text is missing or
                        // not an integer. The port is read from the DnsResolved element with
                        // targetType "1", not from Target.
                        destination.DeviceTarget = new DeviceTarget
                        {
                            Address = GetValue(targetElement, ds + "Address"),
                            Type = (DestinationType)ParseInt(GetValue(targetElement, ds + "Type"), 0),
                            PortNumber = ParseInt(GetValue(GetDnsElement(dest, "1"), ds + "Port"), 9100),
                            Guid = GetValue(targetElement, ds + "Guid")
                        };
                    }

                    // Each DnsResolved element is told apart by its targetType attribute: "0"
                    // feeds QueueAddress, "1" the port and SNMP time, "2" DnsTargetAddress and "3"
                    // NetBiosAddress. A missing element leaves its field null or at the ParseInt
                    // default.
                    destination.DnsTargetAddress = GetValue(GetDnsElement(dest, "2"), ds + "Address");

                    // Empty and missing Address values are filtered out, so these arrays never
                    // hold null or empty strings, and they are empty rather than null when no such
                    // elements exist.
                    destination.DnsAddresses = dest.Elements(ds + "DnsAddress")
                        .Select(el => GetValue(el, ds + "Address")).Where(v => !String.IsNullOrEmpty(v))
                        .ToArray();

                    destination.NetBiosAddress = GetValue(GetDnsElement(dest, "3"), ds + "Address");

                    destination.NetBiosAddresses = dest.Elements(ds + "NetBiosAddress")
                        .Select(el => GetValue(el, ds + "Address")).Where(v => !String.IsNullOrEmpty(v))
                        .ToArray();

                    // When the targetType "0" element has no Address text, its loc attribute is
                    // used instead. When that element is missing, QueueAddress stays null.
                    var addressCandidate = GetDnsElement(dest, "0");
                    destination.QueueAddress = GetValue(addressCandidate, ds + "Address");
                    if (string.IsNullOrEmpty(destination.QueueAddress) && addressCandidate != null)
                    {
                        destination.QueueAddress = GetAttribute(addressCandidate, ds + "loc");
                    }

                    // A value of -1 marks an unknown age: the UsbDiscovery or targetType "1"
                    // element is missing, or its text is not an integer.
                    destination.SecondsSinceSeenUsb = ParseInt(GetValue(dest.Element(ds + "DiscoveryAgents")?.Element(ds + "UsbDiscovery"),
                        ds + "TimeSinceLastDetection"), -1);
                    destination.SecondsSinceSeenSnmp =
                        ParseInt(GetValue(GetDnsElement(dest, "1"), ds + "TimeSinceFirstSeenSnmp"), -1);
                }
            }

            // SNMP info collected via property 'PrinterSnmpQueryMode'
            if (collectSnmpInfoIfNeeded && SettingsManager.Instance.Settings.PrinterSnmpQueryMode != 0)
            {
                // This runs only when the caller asked for it and the PrinterSnmpQueryMode setting
                // is non-zero, including when root was null.
                JobParser.CollectSnmpInfo(destination);
            }

            return destination;
        }

        internal static void CollectSnmpInfo(ElteLix.PrintAgent.Contracts.Destination destination)
        {
        }

        private static Diagnostics GetDiagnostics(XElement root)
        {
            return null;
        }

        /// <summary>
        /// Sources are tried in this order: CupsJobInfo, JalviTorInfo, WindowsPrintInfo,
        /// RpcsNComponent, a found content source, IndicatedImage, FootprintImage. The first one
        /// present decides, even when its parse fails and returns null. Both out values keep their
        /// defaults on every path.
        /// </summary>
        public  static Counts ParseJobContents(XElement jobContents,
           out string[] paperAttributeValues, out string paperSize)
        {
            // Set up default
            paperAttributeValues = new string[0];
            paperSize = null;

            // CUPS Job???
            var cupsJobInfo = jobContents.Element(jc + "CupsJobInfo");
            // The CUPS and JalviTor branches compute counts the same way. NUp is pages-per-set
            // plus separator-sheets, clamped to at least 1: 2 and 1 give 3, while 0 and 0 give 1.
            // IsUnknown is true only when both color and mono are zero or negative.
            if (cupsJobInfo != null)
            {
                try
                {
                    int color = Convert.ToInt32(cupsJobInfo.Attribute("color").Value);
                    int mono = Convert.ToInt32(cupsJobInfo.Attribute("mono").Value);
                    int nUp = Convert.ToInt32(cupsJobInfo.Attribute("pages-per-set").Value) +
                              Convert.ToInt32(cupsJobInfo.Attribute("separator-sheets").Value);

                    return new Counts
                    {
                        Pages = Convert.ToInt32(cupsJobInfo.Attribute("sheets").Value),
                        Color = color,
                        Mono = mono,
                        IsUnknown = (color <= 0 && mono <= 0),
                        Blank = 0,
                        NUp = nUp < 1 ? 1 : nUp
                    };
                }
                catch (Exception e)
                {
                    // A missing attribute (NullReferenceException) or non-numeric text
                    // (FormatException from Convert.ToInt32) lands here. The error is logged and
                    // null is returned without trying later sources.
                    Log.ReportError(102814, "[File Format Error] Failed to parse job contents CupsJobInfo. " + cupsJobInfo.ToString(),
                                      e);
                }

                return null;
            }

            // JalviTor Job???
            var jalviTorInfo = jobContents.Element(jc + "JalviTorInfo");
            if (jalviTorInfo != null)
            {
                try
                {
                    int color = Convert.ToInt32(jalviTorInfo.Attribute("color").Value);
                    int mono = Convert.ToInt32(jalviTorInfo.Attribute("mono").Value);
                    int nUp = Convert.ToInt32(jalviTorInfo.Attribute("pages-per-set").Value) +
                              Convert.ToInt32(jalviTorInfo.Attribute("separator-sheets").Value);

                    return new Counts
                    {
                        Pages = Convert.ToInt32(jalviTorInfo.Attribute("sheets").Value),
                        Color = color,
                        Mono = mono,
                        IsUnknown = (color <= 0 && mono <= 0),
                        Blank = 0,
                        NUp = nUp < 1 ? 1 : nUp
                    };
                }

                catch (Exception e)
                {
                    Log.ReportError(102814, "[File Format Error] Failed to parse job contents JalviTorInfo. " + jalviTorInfo.ToString(), e);
                }
                return null;
            }

            var indicatedImage = jobContents.Element(jc + "IndicatedImage");
            var windowsPrintInfo = jobContents.Element(jc + "WindowsPrintInfo");

            // Windows Job???
            if (windowsPrintInfo != null)
            {
                // A WindowsPrintInfo element wins over every source after it, including the
                // IndicatedImage read just above.
                return ParseWindowsCounts(windowsPrintInfo);
            }

            // RPCS Job??
            XNamespace rpcs = "http://www.evritro.com/OutputManagement/RpcsNComponent";
            var rpcsNComponent = jobContents.Element(rpcs + "RpcsNComponent");
            if (rpcsNComponent != null)
            {
                var rpcsNInfo = jobContents.Element(rpcs + "RpcsNComponent");

                // Missing attributes become null, and ParseInt turns them into defaults of Pages
                // 1, Color 0 and Mono 0. With both counts absent, IsUnknown is true and Pages is
                // 1.
                string pages = rpcsNInfo.Attribute("PageCount") == null ? null : rpcsNInfo.Attribute("PageCount").Value;
                string color = rpcsNInfo.Attribute("ColorCount") == null ? null : rpcsNInfo.Attribute("ColorCount").Value;
                string mono = rpcsNInfo.Attribute("MonoCount") == null ? null : rpcsNInfo.Attribute("MonoCount").Value;

                try
                {
                    return new Counts
                    {
                        Pages = ParseInt(pages, 1),
                        Color = ParseInt(color, 0),
                        Mono = ParseInt(mono, 0),
                        IsUnknown = (ParseInt(color, 0) <= 0 && ParseInt(mono, 0) <= 0),
                        Blank = 0,
                        NUp = 1
                    };
                }

                catch (Exception e)
                {
                    Log.ReportError(102814, "[File Format Error] Failed to parse job contents RpcsNComponent. " + rpcsNComponent.ToString(), e);
                }

                return null;
            }

            // This is reached only when none of the four known child elements exists; the found
            // source's print info object is then counted like Windows counts.
            JobContentsSource jobContentsSource = ReceivedJobContents.FindJobContent(jobContents);
            if (jobContentsSource != null)
            {
                return ParseWindowsCounts(jobContentsSource.GetPrintInfoObject());
            }
            // The as cast yields null when the element is not a JobContentsSource, and
            // IncludePageCounterDiagnostics returns false for null, so the image is then skipped.
            // The estimation's two string outputs are discarded.
            if (indicatedImage != null && IncludePageCounterDiagnostics(indicatedImage as JobContentsSource))
            {
                var counts = Estimation.MergeCounts(
                    Estimation.Indicated(indicatedImage as JobContentsSource, out string unused1, out string unused2),
                    null);
                return counts;
            }

          
            // Footprint estimation is the last resort. It is merged with a null indicated part,
            // the mirror image of the IndicatedImage branch.
            var footprintImage = jobContents.GetOptionalSubElement(jc + "FootprintImage");
            if (footprintImage != null && IncludePageCounterDiagnostics(footprintImage as JobContentsSource))
            {
                var counts = Estimation.MergeCounts(
                    null,
                    Estimation.Footprint(footprintImage as JobContentsSource, out string unused1, out string unused2, out int unused3, out bool unused4));
                return counts;
            }

            // Nothing gives us a clue
            return null;
        }

        /// <summary>
        /// For both Color and Mono, the clue count is used when the counter count is zero or
        /// negative and the clue count is higher. Otherwise the included count is used if it is
        /// positive, else the counter count. For example, counter 0, clue 3, included 5 gives 3;
        /// counter 2, clue 3, included 0 gives 2; and counter 2, included 4 gives 4. Pages always
        /// comes from the counter, and IsUnknown is true only when counter and clue both report
        /// unknown.
        /// </summary>
        private static Counts ParseWindowsCounts(XElement windowsPrintInfoElement)
        {
           
            var windowsPrintInfo = new WindowsPrintInfo(windowsPrintInfoElement);

            var byClue = windowsPrintInfo.CountByClue();
            var byCounter = windowsPrintInfo.CountByCounter();

            var byIncluded = windowsPrintInfo.CountByIncluded();

            // If counter counts are low ratings, use the footprint counts please
            var counts = new Counts
            {
                Color = (byCounter.Color <= 0 && byClue.Color > byCounter.Color) ? byClue.Color :
                               (byIncluded.Color <= 0) ? byCounter.Color : byIncluded.Color,
                Mono = (byCounter.Mono <= 0 && byClue.Mono > byCounter.Mono) ? byClue.Mono :
                               (byIncluded.Mono <= 0) ? byCounter.Mono : byIncluded.Mono,
                IsUnknown = (byCounter.IsUnknown && byClue.IsUnknown),
                Pages = byCounter.Pages,
                Blank = 0,
                NUp = windowsPrintInfo.GetNumberUp()
            };

            return counts;
        }

        /// <summary>
        /// Without WindowsPrintInfo, the first node found in the order JalviTor, Cups, RpcsN,
        /// WinPrintJobContentInfo decides; with none, an empty Contents is returned. The
        /// JobContents element itself is required.
        /// </summary>
        private static Contracts.Contents GetJobContents(XElement jobDoc, bool includeDiagnostics)
        {
            // The jobDoc argument is the Printout element, not the document, and every branch
            // below reads its JobContents child.
            XElement windowsPrintInfo = jobDoc.Element(jc + "JobContents")
                .GetOptionalSubElement(jc + "WindowsPrintInfo");

            string paperSize = null;
            string[] paperAttributeValues = null;
            string[] fonts = new string[0];
            string language;
            string[] components = null;

            if (windowsPrintInfo == null)
            {
                XNamespace winPrintInfo = "http://www.evritro.com/OutputManagement/WindowsPrintInfo";
                XNamespace rpcs = "http://www.evritro.com/OutputManagement/RpcsNComponent";

                var jobContentInfoNode = jobDoc.Element(jc + "JobContents")
                    .GetOptionalSubElement(winPrintInfo + "WinPrintJobContentInfo");
                var jalviTorInfoNode =
                    jobDoc.Element(jc + "JobContents").GetOptionalSubElement(jc + "JalviTorInfo");
                var cupsJobInfoNode =
                    jobDoc.Element(jc + "JobContents").GetOptionalSubElement(jc + "CupsJobInfo");

                var rpcsNComponentNode =
                    jobDoc.Element(jc + "JobContents").GetOptionalSubElement(rpcs + "RpcsNComponent");

                if (jobContentInfoNode == null && jalviTorInfoNode == null && cupsJobInfoNode == null
                    && rpcsNComponentNode == null)
                {
                    return new Contents();
                }

                // JalviTor and Cups nodes must carry language, paper-size and pdl-info attributes,
                // or .Value throws.
                if (jalviTorInfoNode != null)
                {
                    return new Contents
                    {
                        Language = jalviTorInfoNode.Attribute("language").Value,
                        PaperSize = jalviTorInfoNode.Attribute("paper-size").Value,
                        PaperAttributeValues = new[] { jalviTorInfoNode.Attribute("pdl-info").Value },

                        Counts = ParseJobContents(jobDoc.Element(jc + "JobContents"),
                          out paperAttributeValues, out paperSize),
                        NppDetect = new NppDetect
                        {
                            JobContentsSource = ReceivedJobContents.FindJobContent(jobDoc.Element(jc + "JobContents"))
                        }
                    };
                }
                if (cupsJobInfoNode != null)
                {
                    return new Contents
                    {
                        Language = cupsJobInfoNode.Attribute("language").Value,
                        PaperSize = cupsJobInfoNode.Attribute("paper-size").Value,
                        PaperAttributeValues = new[] { cupsJobInfoNode.Attribute("pdl-info").Value },

                        Counts = ParseJobContents(jobDoc.Element(jc + "JobContents"),
                          out paperAttributeValues, out paperSize),
                        NppDetect = new NppDetect
                        {
                            JobContentsSource = ReceivedJobContents.FindJobContent(jobDoc.Element(jc + "JobContents"))
                        }
                    };
                }

                if (rpcsNComponentNode != null)
                {
                    // The RPCS branch takes its language from the CountingMethod attribute.
                    // CountingMethod and PaperSize are required, while PaperType is optional and
                    // gives null paper attributes when absent.
                    return new Contents
                    {
                        Language = rpcsNComponentNode.Attribute("CountingMethod").Value,
                        PaperSize = rpcsNComponentNode.Attribute("PaperSize").Value,
                        PaperAttributeValues = (rpcsNComponentNode.Attribute("PaperType") == null) ? null : new[] { rpcsNComponentNode.Attribute("PaperType").Value },

                        Counts = ParseJobContents(jobDoc.Element(jc + "JobContents"),
                           out paperAttributeValues, out paperSize),
                        NppDetect = new NppDetect
                        {
                            JobContentsSource = ReceivedJobContents.FindJobContent(jobDoc.Element(jc + "JobContents"))
                        }
                    };
                }

                // This holds because the early return above covers the case where all four nodes
                // are null, and each of the three branches before this returns whenever its node
                // exists.
                Trace.Assert(jobContentInfoNode != null);
                return new Contents
                {
                    Language = "Not Available",
                    PaperSize = null,
                    PaperAttributeValues = null,
                    Counts = ParseJobContents(jobDoc.Element(jc + "JobContents"),
                        out paperAttributeValues, out paperSize),
                    NppDetect = new NppDetect
                    {
                        JobContentsSource = ReceivedJobContents.FindJobContent(jobDoc.Element(jc + "JobContents"))
                    }
                };
            }

            // Without a Devmode, paperSize and paperAttributeValues stay null in the result.
            var devmode = windowsPrintInfo.Element(jc + "Devmode");

            if (devmode != null)
            {
                var devmode2 = RawDevmode.CreateFromXmlElement(devmode);

                paperSize = devmode2.PaperSize;
                paperAttributeValues = devmode2.Attributes.ToArray();
            }

            var fontInfo = jobDoc.Element(jc + "JobContents").GetOptionalSubElement(jc + "FontInfoList");
            if (fontInfo != null)
            {
                // Every FontInfo element must carry a name attribute. With no FontInfoList, Fonts
                // is an empty array rather than null.
                fonts = (from fontInfoElem in fontInfo.Elements(jc + "FontInfo")
                         select fontInfoElem.Attribute("name").Value).ToArray();
            }

            JobContentsSource jobContentsSource =
                windowsPrintInfo.Element(jc + "ApplicationFile").GetOptionalSubElement(jc + "EmbeddedFile");
            // An empty embedded file falls back to ReceivedFile. If ReceivedFile is missing too,
            // the source becomes null even though an empty embedded file existed, and that enables
            // the component lookup below.
            if (jobContentsSource == null || jobContentsSource.IsEmpty())
            {
                jobContentsSource = (JobContentsSource)windowsPrintInfo.GetOptionalSubElement(jc + "ReceivedFile");
            }

            // The language is XPS when the source's Mime attribute is recognised as XPS, Unknown
            // for any other non-empty source, and Not Available when there is no source or it is
            // empty.
            if (jobContentsSource != null && jobContentsSource.IsEmpty() == false)
            {
                if (WindowsPrintInfo.IsXpsMime(jobContentsSource.Attribute(jc + "Mime")))
                {
                    language = "XPS";
                }
                else
                {
                    language = "Unknown";
                }
            }
            else
            {
                language = "Not Available";
            }

            var jobContentInfo = windowsPrintInfo.Element(jc + "JobContentInfo");
            // Component types are read only when no content source was found at all; a source that
            // is present but empty skips them. Each entry is the ComponentType attribute, or null
            // where it is missing.
            if (jobContentsSource == null && jobContentInfo != null)
            {
                XNamespace winPrintInfo = "http://www.evritro.com/OutputManagement/WindowsPrintInfo";

                if (jobContentInfo.Element(winPrintInfo + "WinPrintJobContentInfo") != null)
                {
                    components = jobContentInfo.Elements(winPrintInfo + "WinPrintJobContentInfo").Select
                        (component => GetAttribute(component, winPrintInfo + "ComponentType")).ToArray();
                }
            }

            var windowsCaptureResults = jobDoc.Element(jc + "JobContents").GetOptionalSubElement(jc + "LocalCaptureResultsList");
            if (windowsCaptureResults != null)
            {
                XNamespace wc = "http://www.evritro.com/OutputManagement/WindowsCapture";
                // Results sit under a doubled WindowsCapture element, and both levels must exist
                // whenever LocalCaptureResultsList is present.
                var captureResults = windowsCaptureResults.Element(wc + "WindowsCapture").Element(wc + "WindowsCapture");

                foreach (var x in captureResults.Map(e => e.Elements(), esSources: jobContentsSource))
                {
                    // With ?. the arguments are evaluated only when a processor is set. So the
                    // SpoolingInfo/UserName element under Printout is required only in that case.
                    DeviceMonitoringProcessor?.Invoke(x, jobDoc.Element(jc + "SpoolingInfo").Element(jc + "UserName").Value);
                }
            }

            // Keep Counts after PaperSize and PaperAttributeValues. Object initializers assign in
            // order, and ParseJobContents resets both out variables to an empty array and null, so
            // placing Counts first would blank the Devmode values read above.
            var jobContents = new Contents
            {
                Language = language,
                PaperSize = paperSize,
                PaperAttributeValues = paperAttributeValues,
                Fonts = fonts,
                Components = components,
                Counts = ParseJobContents(jobDoc.Element(jc + "JobContents"),
                    out paperAttributeValues, out paperSize),
                NppDetect = new NppDetect
                {
                    JobContentsSource = ReceivedJobContents.FindJobContent(jobDoc.Element(jc + "JobContents"))
                }
            };
            return jobContents;
        }

        private static PortConfig GetPortConfig(XElement root)
        {
            return null;
        }

        /// <summary>
        /// Returns an empty Server when root is null or has no ServerRecord. Spooling timing and
        /// language are read only when ServerRecord exists, even though Spooling is a sibling of it
        /// under root.
        /// </summary>
        private static Contracts.Server GetServer(XElement root)
        {
            XNamespace pj = "http://www.evritro.com/OutputManagement/PrintJob";
            XNamespace sr = "http://www.evritro.com/OutputManagement/ServerRecord";

            var server = new Server();

            if (root != null)
            {
                XElement serverRecord = root.Element(pj + "ServerRecord");

                if (serverRecord != null)
                {
                    XElement printClient = serverRecord.Element(sr + "PrintClient");

                    if (printClient != null)
                    {
                        server.Interface = GetValue(printClient, sr + "Interface");
                    }

                    XElement spooling = root.Element(pj + "Spooling");

                    if (spooling != null)
                    {
                        XElement timeInfo = spooling.Element(pj + "TimingInformation");

                        if (timeInfo != null)
                        {
                            // Both TypedValues are created only when TimingInformation exists;
                            // each part is the raw element text, or null.
                            server.StartTime = new Contracts.TypedValue
                            {
                                Hour = GetValue(timeInfo, pj + "StartTimeHour"),
                                Minute = GetValue(timeInfo, pj + "StartTimeMinutes"),
                                Second = GetValue(timeInfo, pj + "StartTimeSeconds")
                            };

                            server.TotalSpoolingTime = new Contracts.TypedValue
                            {
                                Hour = GetValue(timeInfo, pj + "TotalSpoolingTimeHours"),
                                Minute = GetValue(timeInfo, pj + "TotalSpoolingTimeMinutes"),
                                Second = GetValue(timeInfo, pj + "TotalSpoolingTimeSeconds")
                            };
                        }

                        // GetValue accepts a missing SpoolingLanguage element and returns null.
                        server.Language = GetValue(spooling.Element(pj + "SpoolingLanguage"), pj + "RegistryEntryLanguage");
                    }
                }
            }

            return server;

        }

        /// <summary>
        /// Returns the first DnsResolved child whose targetType matches, or null when none does;
        /// root must be non-null.
        /// </summary>
        private static XElement GetDnsElement(XElement root, string targetType)
        {
            return root.Elements(ds + "DnsResolved")
                .Where(el => GetAttribute(el, ds + "targetType") == targetType).FirstOrDefault();

        }

        /// <summary>
        /// Returns defaultValue for null, non-numeric or out-of-range text: "12" gives 12, while
        /// "abc" and "2147483648" both give the default.
        /// </summary>
        private static int ParseInt(string str, int defaultValue)
        {
            int num;

            return (str != null && Int32.TryParse(str, out num) ? num : defaultValue);
        }

        /// <summary>
        /// A null node or a missing child yields null rather than throwing, so callers can chain
        /// lookups of optional elements.
        /// </summary>
        private static string GetValue(XElement node, XName name)
        {
            XElement el = node?.Element(name);
            return (el != null ? el.Value : null);
        }

        /// <summary>
        /// Unlike GetValue, this requires a non-null node. The name is namespaced, and unprefixed
        /// XML attributes have no namespace, so only attributes written with a prefix bound to that
        /// namespace match.
        /// </summary>
        private static string GetAttribute(XElement node, XName name)
        {
            XAttribute attr = node.Attribute(name);
            return (attr != null ? attr.Value : null);
        }

        /// <summary>
        /// Returns true when the source's relative rarity reaches 0.75 in any of the complete,
        /// indicated-image or footprint-image graphs; a null source gives false.
        /// </summary>
        public static bool IncludePageCounterDiagnostics(JobContentsSource heuristic)
        {
            const double minRarity = 0.75;

            return (heuristic != null)
                && ((heuristic.GetRelativeRarity(ReceivedJobContents.CompleteGraph) >= minRarity)
                    || (heuristic.GetRelativeRarity(ReceivedJobContents.IndicatedImageGraph) >= minRarity)
                    || (heuristic.GetRelativeRarity(ReceivedJobContents.FootprintImageGraph) >= minRarity));
        }

        /// <summary>
        /// The type checks come first, so an IndicatedImage or FootprintImage instance is labelled
        /// by its type without any graph test.
        /// </summary>
        public static string GetJobContentsSource(JobContentsSource heuristic)
        {
            if (heuristic == null)
            {
                return "None";
            }
            if (heuristic is IndicatedImage)
            {
                return "IndicatedImage";
            }
            else if (heuristic is FootprintImage)
            {
                return "FootprintImage";
            }

            // Since mayBeMatch starts false, the indicated-image test always runs. It returns
            // IndicatedImage when the source is rare at 0.75 in the indicated graph and either
            // belongs to the complete graph or owns the indicated graph.
            bool mayBeMatch = false;
            bool doesBelongToComplete = (heuristic.ContainsClaimTo(ReceivedJobContents.CompleteGraph)
                && heuristic.IsOwnerOf(ReceivedJobContents.CompleteGraph));

            if (!mayBeMatch)
            {
                if ((doesBelongToComplete && heuristic.IsRelativelyRareIn(ReceivedJobContents.IndicatedImageGraph, 0.75))
                    || (heuristic.IsOwnerOf(ReceivedJobContents.IndicatedImageGraph)
                    && heuristic.IsRelativelyRareIn(ReceivedJobContents.IndicatedImageGraph, 0.75)))
                {
                    return "IndicatedImage";
                }
                // When the source belongs to the complete graph or claims the indicated graph, the
                // footprint test is skipped and the result is None. So the footprint test runs
                // only when doesBelongToComplete is false, and FootprintImage then needs the
                // source to own the footprint graph and be rare in it.
                mayBeMatch = (doesBelongToComplete
                    || heuristic.ContainsClaimTo(ReceivedJobContents.IndicatedImageGraph));
            }

            if (!mayBeMatch)
            {
                if (doesBelongToComplete
                    || (heuristic.IsOwnerOf(ReceivedJobContents.FootprintImageGraph)
                    && heuristic.IsRelativelyRareIn(ReceivedJobContents.FootprintImageGraph, 0.75)))
                {
                    return "FootprintImage";
                }
                mayBeMatch = (doesBelongToComplete
                    || heuristic.ContainsClaimTo(ReceivedJobContents.FootprintImageGraph));
            }
            return "None";
        }

        public static void EnforceConsistentNetworkAddresses(Contracts.Destination destination)
        {
            if (destination.DeviceTarget != null &&
                !String.IsNullOrEmpty(destination.DeviceTarget.Address))
            {
                if (destination.QueueAddress != null &&
                    destination.QueueAddress.IndexOf("1.3.6.1.2.1.2.2.1.1.") == 0)
                    destination.DeviceTarget.Address = "1.3.6.1.2.1.2.2.1.1." + destination.DeviceTarget.Address;
                else if (destination.DnsTargetAddress == destination.QueueAddress)
                    destination.DeviceTarget.Address = destination.QueueAddress;

            }
        }
    }
}
