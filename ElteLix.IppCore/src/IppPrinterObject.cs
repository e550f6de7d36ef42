using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
 
namespace ElteLix.IppCore {
    public class IppPrinterObject : IppObject {

        public readonly BindingList<IppJobObject> Jobs = new BindingList<IppJobObject>();

        public IppPrinterObject() : this("Secure Pull Print", "ipp://*/ipp/print/") {
        }

        public IppPrinterObject(string name, string baseUri, string secureUri) : this(name, baseUri, secureUri, null) {
        }

        public IppPrinterObject(string name, string baseUri) : this(name, baseUri, null, null) {
        }

        

        public IppPrinterObject(string name, string baseUri, string baseSecureUri, string relativeUri) {

            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("name");
            }

            if (string.IsNullOrEmpty(baseUri)) {
                throw new ArgumentException("baseUri");
            }

            if (relativeUri != null && !Uri.TryCreate(relativeUri, UriKind.Relative, out _)) {
                throw new ArgumentException("bad relativeUri");
            }

            var compactName = ToCompactName(name);
            var printerPath = relativeUri ?? compactName;

            Uri = new Uri(ReplaceWildCard(baseUri).TrimEnd('/') + "/" + printerPath);
            if (baseSecureUri == null) {
                PrinterUriSupported = new[] {
                    Uri
                };
                UriSecuritySupported = new UriSecuritySupportedKeyword[1];
                UriAuthenticationSupported = new[] { UriAuthenticationSupportedKeyword.RequestingUserName };

            } else {
                SecureUri = new Uri(ReplaceWildCard(baseSecureUri).TrimEnd('/') + "/" + printerPath);

                PrinterUriSupported = new[] {
                    Uri,
                    SecureUri
                };

                UriSecuritySupported = new[] {
                    UriSecuritySupportedKeyword.None,
                    UriSecuritySupportedKeyword.Tls
                };

                UriAuthenticationSupported = new[] {
                    UriAuthenticationSupportedKeyword.RequestingUserName,
                    UriAuthenticationSupportedKeyword.RequestingUserName
                };
            }

            CompactName = compactName;
            PrinterName = name;
            PrinterState = new[] { ElteLix.IppCore.PrinterState.Idle };
            PrinterStateReasons = new[] {
                PrinterStateReasonsKeyword.None
            };
            IppVersionsSupported = new[] {
                "1.0",
                "1.1",
                "2.0"
            };

            CharsetConfigured = "utf-8";
            CharsetSupported = new[] { "utf-8" };
            NaturalLanguageConfigured = "en";
            GeneratedNaturalLanguageSupported = new[] { "en" };
            DocumentFormatDefault = "application/octet-stream"; 
            DocumentFormatSupported = new[] {
                "application/octet-stream",
                "image/jpeg",
                "application/pdf",
                "image/urf",
                "image/pwg-raster"
            };
            PrinterIsAcceptingJobs = true;
            QueuedJobCount = Jobs.Count;
            PdlOverrideSupported = new PdlOverrideSupportedKeyword[1];
            PrinterUpTime = GetSecondsElapsed();
            PrinterCurrentTime = DateTimeOffset.Now;
            CompressionSupported = new CompressionSupportedKeyword[1];
            OperationsSupported = new[] {
                IppOperation.PrintJob,
                IppOperation.ValidateJob,
                IppOperation.CreateJob,
                IppOperation.SendDocument,
                IppOperation.CancelJob,
                IppOperation.GetJobAttributes,
                IppOperation.GetJobs,
                IppOperation.GetPrinterAttributes,
                IppOperation.HoldJob,
                IppOperation.ReleaseJob,
                IppOperation.PausePrinter,
                IppOperation.ResumePrinter,
                IppOperation.IdentifyPrinter,
                IppOperation.CloseJob,
                IppOperation.CancelMyJobs
            };
            var islocal = Uri.Host.StartsWith("127.0.0");
            PrinterInfo = islocal ? name : name + " [" + Environment.MachineName + "]";
            PrinterLocation = "Head Office";
            PrinterMakeAndModel = "Secure Pull Print";
            PrinterMoreInfo = new Uri("http://" + Uri.Host + ":631/ipp/printers/" + CompactName);
            MultipleDocumentJobsSupported = false;
            MultipleOperationTimeOut = 60;
            ColorSupported = true;
            PagesPerMinute = 8;
            PagesPerMinuteColor = 4;

            // job constraints
            JobKOctetsSupported = new RangeOfIntegers(0, 100 * 1024);
            NumberUpSupported = new[] {
                    1
            };
            CopiesDefault = 1;
            CopiesSupported = new RangeOfIntegers(1, 100);

            // job policies
            JobHoldUntilDefault = JobHoldUntilKeyword_Name.NoHold;
            JobHoldUntilSupported = new[]
            {
                JobHoldUntilKeyword_Name.NoHold,
                JobHoldUntilKeyword_Name.Indefinite
            };

            // media
            MediaSupported = MediaCollection.GetMediaSupported();
            MediaDefault = MediaCollection.GetMediaDefault();
            MediaReady = MediaCollection.CommonMedia.Select(x => x.MediaKey).ToArray();
            FinishingsDefault = new[] { Finishings.None };
            FinishingsSupported = new[] {
                    Finishings.None,
                    Finishings.Staple,
                    Finishings.Punch,
                    Finishings.Cover,
                    Finishings.Bind
                };
            OrientationRequestedDefault = OrientationRequested.Portrait;
            OrientationRequestedSupported = new[] {
                    OrientationRequested.Portrait,
                    OrientationRequested.Landscape,
                    OrientationRequested.ReverseLandscape,
                    OrientationRequested.ReversePortrait,
                    OrientationRequested.None
                };
            OutputBinDefault = OutputBinKeyword_Name.Top.CamelCaseToDashSeparated();
            OutputBinSupported = new[] {
                    OutputBinKeyword_Name.Top.CamelCaseToDashSeparated(),
                    OutputBinKeyword_Name.Middle.CamelCaseToDashSeparated(),
                    OutputBinKeyword_Name.Bottom.CamelCaseToDashSeparated()
                };
            PrintQualityDefault = PrintQuality.High;
            PrintQualitySupported = new[] {
                    PrintQuality.Draft,
                    PrintQuality.Normal,
                    PrintQuality.High
                };
            PrinterResolutionDefault = new Resolution(600, 600, ResolutionUnit.DotsPerInch);
            PrinterResolutionSupported = new[] {
                    PrinterResolutionDefault
                };
            SidesDefault = SidesKeyword.OneSided;
            SidesSupported = new[] {
                    SidesKeyword.OneSided,
                    SidesKeyword.TwoSidedLongEdge,
                    SidesKeyword.TwoSidedShortEdge
                };
            AirprintInit();
            AddConditionalAttributes();
        }

        private void AirprintInit() {

            SupportAirPrint = true;
            DocumentFormatDefault = "application/pdf";
            DocumentFormatPreferred = "application/pdf";

            PrintColorModeDefault = PrintColorModeKeyword.Auto;
            PrintColorModeSupported = new[] { PrintColorModeKeyword.Auto, PrintColorModeKeyword.Monochrome, PrintColorModeKeyword.Color };

            var idStr = PrinterInfo ?? "";
            var uuid = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(idStr)).Take(16).ToArray();

            PrinterKind = "document";
            PrinterDnsSdName = idStr;
            PrinterUuid = new Uri("urn:uuid:" + new Guid(uuid).ToString());
            UrfSupported = UrfTypes_ForColor;
            PdfKOctetsSupported = new RangeOfIntegers(0, 128 * 1024);
            PdfVersionsSupported = new[] { "adobe-1.3", "adobe-1.4", "adobe-1.5", "adobe-1.6", "pwg-5102.3", "iso-32000-1_2008" };
            IppFeaturesSupported = new[] { "airprint-1.6", "ipp-everywhere" };
            JobCreationAttributesSupported = new[] { "copies", "finishings", "sides", "orientation-requested", "media", "print-quality", "printer-resolution", "output-bin", "media-col", "ipp-attribute-fidelity", "job-name", "multiple-document-handling", "page-ranges", "print-color-mode", "output-mode" };
            LandscapeOrientationRequestedPreferred = OrientationRequested.ReverseLandscape;

            // For 1.0 -> 1.1 should be separate-documents-uncollated-copies
            MultipleDocumentHandlingSupported = new MultipleDocumentHandlingKeyword[] {
                MultipleDocumentHandlingKeyword.SeparateDocumentsUncollatedCopies,
                MultipleDocumentHandlingKeyword.SeparateDocumentsCollatedCopies
            };
            MultipleDocumentHandlingDefault = MultipleDocumentHandlingKeyword.SeparateDocumentsUncollatedCopies;

            AddAttributes();
            ApplyBeaconPrintCapabilities();
            SetMediaCols();

        }

        private static string ToCompactName(string name) {
            return new string(name.Where(x => char.IsLetterOrDigit(x) || x == '-').ToArray());
        }

        private static string ReplaceWildCard(string uri) {
            if (uri.IndexOf('*') > 0) {
                var host = "localhost";
                try {
                    host = Dns.GetHostName();
                    host = Dns.GetHostEntry(host).HostName;
                } catch {
                }
                return uri.Replace("*", host);
            }
            return uri;
        }

        private void AddConditionalAttributes() {

            if (OperationsSupported.Any(x => x == IppOperation.HoldJob)) {
                JobHoldUntilDefault = JobHoldUntilKeyword_Name.NoHold;
                JobHoldUntilSupported = JobHoldUntilSupported ?? new[] {
                    JobHoldUntilKeyword_Name.NoHold,
                    JobHoldUntilKeyword_Name.Indefinite
                };
                conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated(nameof(JobHoldUntilDefault)), RequiredByIpp.V11);
                conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated(nameof(JobHoldUntilSupported)), RequiredByIpp.V11);
                conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated(nameof(PagesPerMinuteColor)), RequiredByIpp.V11);
            }

            if (OperationsSupported.Any(x => x == IppOperation.IdentifyPrinter)) {
                var add = new IppAttribute[] {
                    new IppAttribute(IppAttributeTag.Keyword, "identify-actions-supported", new [] { "sound", "display" }),
                    new IppAttribute(IppAttributeTag.Keyword, "identify-actions-default", new [] { "sound" })
                };
                foreach (var a in add) {
                    Attributes[a.Name] = a;
                    conditionallyRequiredAttributeNames[a.Name] = RequiredByIpp.V11;
                }
            }
        }

        private void AddAttributes() {

            var add = new IppAttribute[] {
                new IppAttribute(IppAttributeTag.NameWithoutLanguage, "printer-firmware-name", new [] { "IPP" }),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-firmware-string-version", new [] { "2.0" }),
                new IppAttribute(IppAttributeTag.OctetStringUnspecified, "printer-firmware-version", Encoding.UTF8.GetBytes("IPP 2.0")),
                new IppAttribute(IppAttributeTag.Keyword, "jpeg-features-supported", new [] { "none" }),
                new IppAttribute(IppAttributeTag.RangeOfInteger, "jpeg-k-octets-supported", new RangeOfIntegers(0, 48494)),
                new IppAttribute(IppAttributeTag.RangeOfInteger, "jpeg-x-dimension-supported", new RangeOfIntegers(0, 8192)),
                new IppAttribute(IppAttributeTag.RangeOfInteger, "jpeg-y-dimension-supported", new RangeOfIntegers(0, 8192)),
                new IppAttribute(IppAttributeTag.NameWithoutLanguage, "marker-colors",  new [] { "#000000", "#00FFFF", "#FF00FF", "#FFFF00" }),
                new IppAttribute(IppAttributeTag.NameWithoutLanguage, "marker-names",  new [] { "black ink", "cyan ink", "magenta ink", "yellow ink" }),
                new IppAttribute(IppAttributeTag.Keyword, "marker-types",  new [] { "ink-cartridge", "ink-cartridge", "ink-cartridge", "ink-cartridge" }),
                new IppAttribute(IppAttributeTag.Integer, "marker-low-levels",  new [] { 1, 1, 20, 1 }),
                new IppAttribute(IppAttributeTag.Integer, "marker-high-levels",  new [] { 100, 100, 100, 100 }),
                new IppAttribute(IppAttributeTag.Integer, "marker-levels",  new [] { 80, 80, 80, 80 }),
                new IppAttribute(IppAttributeTag.Integer, "media-left-margin-supported",  new [] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Integer, "media-right-margin-supported",  new [] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Integer, "media-top-margin-supported",  new [] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Integer, "media-bottom-margin-supported",  new [] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Keyword, "media-source-default", "auto"),
                new IppAttribute(IppAttributeTag.Keyword, "media-source-supported",  new [] { "auto", "manual" }),
                new IppAttribute(IppAttributeTag.OctetStringUnspecified, "printer-input-tray",  new [] {
                    Encoding.UTF8.GetBytes("type=other;mediafeed=-2;mediaxfeed=-2;maxcapacity=-2;level=-2;status=0;name=auto"),
                    Encoding.UTF8.GetBytes("type=sheetFeedManual;mediafeed=-2;mediaxfeed=-2;maxcapacity=150;level=-3;status=0;name=manual")
                }),
                new IppAttribute(IppAttributeTag.Keyword, "output-bin-default", new [] { "auto" }),
                new IppAttribute(IppAttributeTag.Keyword, "output-bin-supported",  new [] {  "top", "auto" }),
                new IppAttribute(IppAttributeTag.OctetStringUnspecified, "printer-output-tray", new [] {
                    Encoding.UTF8.GetBytes("type=removableBin;maxcapacity=500;remaining=-3;status=5;name=top;stackingorder=firstToLast;pagedelivery=faceDown;"),
                    Encoding.UTF8.GetBytes("type=removableBin;maxcapacity=500;remaining=-3;status=5;name=auto;stackingorder=firstToLast;pagedelivery=faceDown;")
                }),
                new IppAttribute(IppAttributeTag.Keyword, "media-type-supported", new [] { "stationery" }),
                new IppAttribute(IppAttributeTag.Keyword, "print-scaling-supported", new [] { "auto", "fill", "fit", "none", "auto-fit" }),
                new IppAttribute(IppAttributeTag.Keyword, "print-scaling-default", "auto"),
                new IppAttribute(IppAttributeTag.Keyword, "print-content-optimize-supported", new [] { "auto", "photo", "graphics", "text", "text-and-graphics" }),
                new IppAttribute(IppAttributeTag.Keyword, "print-content-optimize-default", "auto"),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-device-id", "MFG:PS;MDL:" + CompactName + ";CMD:Automatic;CLS:PRINTER;IPP-HTTP:T;"),
                new IppAttribute(IppAttributeTag.NoValue, "printer-geo-location"),
                new IppAttribute(IppAttributeTag.Uri, "printer-supply-info-uri", new Uri("http://" + Environment.MachineName + ":631/ipp/supply")),
                new IppAttribute(IppAttributeTag.Uri, "printer-icons",
                    new [] {
                        new Uri("http://" + Environment.MachineName + ":631/ipp/images/PrinterSmall.png"),
                        new Uri("http://" + Environment.MachineName + ":631/ipp/images/Printer.png"),
                        new Uri("http://" + Environment.MachineName + ":631/ipp/images/PrinterLarge.png")
                    }),
                new IppAttribute(IppAttributeTag.Boolean, "page-ranges-supported", true),
                new IppAttribute(IppAttributeTag.Boolean, "job-pages-per-set-supported", false),
                new IppAttribute(IppAttributeTag.Integer, "number-up-default", 1),
                new IppAttribute(IppAttributeTag.Integer, "job-password-supported", 0),
                new IppAttribute(IppAttributeTag.Keyword, "job-password-encryption-supported", "none"),
                new IppAttribute(IppAttributeTag.Keyword, "pclm-raster-back-side", "Normal"),
                new IppAttribute(IppAttributeTag.Boolean, "pdf-fit-to-page-default", false),
                new IppAttribute(IppAttributeTag.Boolean, "pdf-fit-to-page-supported", false),
                new IppAttribute(IppAttributeTag.Resolution, "pclm-source-resolution-supported", new Resolution(600, 600, ResolutionUnit.DotsPerInch)),
                new IppAttribute(IppAttributeTag.Boolean, "job-ids-supported", true),
                new IppAttribute(IppAttributeTag.Integer, "multiple-operation-time-out", 120),
                new IppAttribute(IppAttributeTag.Keyword, "overrides-supported", new [] { "document-number", "pages" }),
                new IppAttribute(IppAttributeTag.Integer, "multiple-operation-time-out", 120),
                new IppAttribute(IppAttributeTag.Keyword, "multiple-operation-time-out-action", "abort-job"),
                new IppAttribute(IppAttributeTag.Boolean, "preferred-attributes-supported", false),
                new IppAttribute(IppAttributeTag.Keyword, "printer-get-attributes-supported", "document-format"),
                new IppAttribute(IppAttributeTag.DateTime, "printer-config-change-date-time", DateTimeOffset.Now),
                new IppAttribute(IppAttributeTag.Integer, "printer-config-change-time", GetSecondsElapsed()),
                new IppAttribute(IppAttributeTag.DateTime, "printer-state-change-date-time", DateTimeOffset.Now),
                new IppAttribute(IppAttributeTag.Integer, "printer-state-change-time", GetSecondsElapsed()),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-organization", "none"),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-organizational-unit", "none"),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-state-message", ""),
                new IppAttribute(IppAttributeTag.OctetStringUnspecified, "printer-supply", new [] {
                    Encoding.UTF8.GetBytes("index=1;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=black;"),
                    Encoding.UTF8.GetBytes("index=2;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=cyan;"),
                    Encoding.UTF8.GetBytes("index=3;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=magenta;"),
                    Encoding.UTF8.GetBytes("index=4;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=yellow;")
                }),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-supply-description",
                    new [] { "Black Toner", "Cyan Toner", "Magenta Toner", "Yellow Toner" }),
                new IppAttribute(IppAttributeTag.Keyword, "print-rendering-intent-default", "auto"),
                new IppAttribute(IppAttributeTag.Keyword, "print-rendering-intent-supported", new [] { "auto", "absolute", "perceptual", "relative", "relative-bpc", "saturation" }),
                new IppAttribute(IppAttributeTag.Resolution, "pwg-raster-document-resolution-supported",
                    new[] {
                        new Resolution(600, 600, ResolutionUnit.DotsPerInch),
                        new Resolution(300, 300, ResolutionUnit.DotsPerInch)
                    }),
                new IppAttribute(IppAttributeTag.Keyword, "pwg-raster-document-sheet-back", "normal"),
                new IppAttribute(IppAttributeTag.Keyword, "pwg-raster-document-type-supported", PwgTypes_ForColor),
                new IppAttribute(IppAttributeTag.Keyword, "which-jobs-supported", new [] { "completed", "not-completed" }),
                new IppAttribute(IppAttributeTag.Keyword, "output-mode-supported", OutputModes_ForColor),
                new IppAttribute(IppAttributeTag.Keyword, "output-mode-default", "auto")
            };

            foreach (var a in add) {
                Attributes[a.Name] = a;
                conditionallyRequiredAttributeNames[a.Name] = RequiredByIpp.AirPrint;
            }
        }

        private const string PwgDocumentTypesSupported_ForMonochrome  = "black_1,sgray_8";
        private const string PwgDocumentTypesSupported_ForColor       = "black_1,cmyk_8,sgray_8,srgb_8,srgb_16";

        private const string UrfDocumentTypesSupported_ForMonochrome  = "CP1,MT1-2-8-9-10-11,OB9,OFU0,PQ3-4-5,RS300-600,W8-16,DM1,IS1-2,V1.4";
        private const string UrfDocumentTypesSupported_ForColor       = "CP1,MT1-2-8-9-10-11,OB9,OFU0,PQ3-4-5,RS300-600,SRGB24,W8-16,DEVW8-16,DEVRGB24-48,ADOBERGB24-48,DM1,IS1-2,V1.4";

        private const string OutputModesSupported_ForMonochrome = "auto,auto-monochrome,monochrome";
        private const string OutputModesSupported_ForColor      = "auto,auto-monochrome,monochrome,color";

        public void ApplyBeaconPrintCapabilities() {
            FinishingsSupported = new[]
            {
                Finishings.None,
                Finishings.Staple,
                Finishings.EdgeStitchBottom,
                Finishings.EdgeStitchLeft,
                Finishings.EdgeStitchRight,
                Finishings.EdgeStitchTop,
                Finishings.SaddleStitch,
                Finishings.StapleBottomLeft,
                Finishings.StapleBottomRight,
                Finishings.StapleTopLeft,
                Finishings.StapleTopRight,
                Finishings.StapleDualBottom,
                Finishings.StapleDualLeft,
                Finishings.StapleDualRight,
                Finishings.StapleDualTop,
                Finishings.Bind,
                Finishings.BindBottom,
                Finishings.BindLeft,
                Finishings.BindRight,
                Finishings.BindTop,
                Finishings.Fold,
                Finishings.FoldAccordion,
                Finishings.FoldDoubleGate,
                Finishings.FoldEngineeringZ,
                Finishings.FoldGate,
                Finishings.FoldHalf,
                Finishings.FoldHalfZ,
                Finishings.FoldLeftGate,
                Finishings.FoldLetter,
                Finishings.FoldParallel,
                Finishings.FoldPoster,
                Finishings.FoldRightGate,
                Finishings.FoldZ,
                Finishings.Punch,
                Finishings.PunchTopLeft,
                Finishings.PunchBottomLeft,
                Finishings.PunchTopRight,
                Finishings.PunchBottomRight,
                Finishings.PunchDualLeft,
                Finishings.PunchDualRight,
                Finishings.PunchDualTop,
                Finishings.PunchDualBottom,
                Finishings.PunchTripleLeft,
                Finishings.PunchTripleRight,
                Finishings.PunchTripleTop,
                Finishings.PunchTripleBottom,
                Finishings.BookletMaker
            };
            MediaSourceDefault = "auto";
            MediaSourceSupported = new[] { "auto", "manual", "tray-1", "tray-2", "tray-3", "tray-4", "tray-5", "tray-6", "tray-7", "tray-8", "tray-9", "tray-10" };
            OutputBinDefault = "auto";
            OutputBinSupported = new[] { "auto", "tray-1", "tray-2", "tray-3", "tray-4", "tray-5", "tray-6", "tray-7", "tray-8", "tray-9", "tray-10" };
            MediaTypeSupported = new[] { "auto", "stationery", "cardstock", "labels", "letterhead", "stationery-letterhead", "transparency" };
            MediaTypeDefault = "stationery";
        }

        public void SetMediaCols(Predicate<MediaCollection> predicate = null) {

            var databaseCols = MediaCollection.GetMediaCols(MediaCollection.Database, predicate);
            var readyCols = MediaCollection.GetMediaCols(MediaCollection.CommonMedia, predicate);
            var defaultKey = MediaCollection.GetMediaDefault();
            
            MediaColDatabase = databaseCols;
            MediaColReady = readyCols;
            MediaColDefault = databaseCols.FirstOrDefault(x => GetMediaKey(x) == defaultKey) ?? databaseCols.First(); 
            MediaColSupported = new[] {
                "media-type",
                "media-size",
                "media-top-margin",
                "media-left-margin",
                "media-right-margin",
                "media-bottom-margin",
                "media-source"
            };

            MediaSizeSupported =
                MediaCollection.Database.Select(item => new Collection {
                    new IppAttribute(IppAttributeTag.Integer, "x-dimension", item.MediaSizeX),
                    new IppAttribute(IppAttributeTag.Integer, "y-dimension", item.MediaSizeY)
                }).Concat(new Collection[] {
                    new Collection {
                        new IppAttribute(IppAttributeTag.RangeOfInteger, "x-dimension", new RangeOfIntegers(MediaCollection.CustomMin.MediaSizeX, MediaCollection.CustomMax.MediaSizeX)),
                        new IppAttribute(IppAttributeTag.RangeOfInteger, "y-dimension", new RangeOfIntegers(MediaCollection.CustomMin.MediaSizeY, MediaCollection.CustomMax.MediaSizeY)),
                    }
                }).ToArray();
            
            MediaSupported = databaseCols.Select(GetMediaKey).ToArray();
            MediaDefault = GetMediaKey(MediaColDefault);
            MediaReady = readyCols.Select(GetMediaKey).ToArray();
        }

        public static string GetMediaKey(Collection col) {
            var attr = col.FirstOrDefault(x => x.Name == "media-key");
            return attr?.GetValue<string>();
        }

        public string[] UrfTypes_ForMonochrome { 
            get { return UrfDocumentTypesSupported_ForMonochrome.Split(','); } 
        }

        public string[] UrfTypes_ForColor { 
            get { return UrfDocumentTypesSupported_ForColor.Split(','); } 
        }

        public string[] PwgTypes_ForColor { 
            get { return PwgDocumentTypesSupported_ForColor.Split(','); } 
        }

        public string[] PwgTypes_ForMonochrome {
            get { return PwgDocumentTypesSupported_ForMonochrome.Split(','); }
        }

        public string[] OutputModes_ForColor {
            get { return OutputModesSupported_ForColor.Split(','); }
        }

        public string[] OutputModes_ForMonochrome {
            get { return OutputModesSupported_ForMonochrome.Split(','); }
        }

        #region 'IPP printer attributes'

        #region Only attributes for AIRPRINT

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// 
        /// PrintColorModeDefault: Auto / Monochrome / Color
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint)]
        public PrintColorModeKeyword PrintColorModeDefault {
            get {
                return GetValue<PrintColorModeKeyword>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public PrintColorModeKeyword[] PrintColorModeSupported {
            get {
                return GetValue<PrintColorModeKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }
        
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint)]
        public string PrinterKind {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.NameWithoutLanguage, RequiredBy = RequiredByIpp.AirPrint)]
        [Range(0, 63)]
        public string PrinterDnsSdName {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Uri, RequiredBy = RequiredByIpp.AirPrint)]
        public Uri PrinterUuid {
            get {
                return GetValue<Uri>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] UrfSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] PwgRasterDocumentTypeSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.RangeOfInteger, RequiredBy = RequiredByIpp.AirPrint)]
        public RangeOfIntegers PdfKOctetsSupported {
            get {
                return GetValue<RangeOfIntegers>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] PdfVersionsSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] IppFeaturesSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.BegCollection, IsOneSetOf = true)]
        public Collection[] MediaColDatabase {
            get {
                return GetValue<Collection[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.BegCollection, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public Collection[] MediaColReady {
            get {
                return GetValue<Collection[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.BegCollection, RequiredBy = RequiredByIpp.AirPrint)]
        public Collection MediaColDefault {
            get {
                return GetValue<Collection>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] MediaColSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.BegCollection, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public Collection[] MediaSizeSupported {
            get {
                return GetValue<Collection[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] JobCreationAttributesSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] OutputModeSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint)]
        public string OutputModeDefault {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.AirPrint)]
        public OrientationRequested LandscapeOrientationRequestedPreferred {
            get {
                return GetValue<OrientationRequested>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint)]
        public string MediaSourceDefault {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] MediaSourceSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public string[] MediaTypeSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint)]
        public string MediaTypeDefault {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint, IsOneSetOf = true)]
        public MultipleDocumentHandlingKeyword[] MultipleDocumentHandlingSupported {
            get {
                return GetValue<MultipleDocumentHandlingKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// Required by <![CDATA[IPP EVERYWHERE / AIRPRINT]]>.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.AirPrint)]
        public MultipleDocumentHandlingKeyword MultipleDocumentHandlingDefault {
            get {
                return GetValue<MultipleDocumentHandlingKeyword>();
            }
            set {
                SetValue(value);
            }
        }

        #endregion

        #region Printer Description Attributes

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Uri, RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public Uri[] PrinterUriSupported {
            get {
                return GetValue<Uri[]>();
            }
            set {
                SetValue(value);
            }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Keyword, EnumType = typeof(UriSecuritySupportedKeyword), RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public UriSecuritySupportedKeyword[] UriSecuritySupported {
            get {
                return GetValue<UriSecuritySupportedKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Keyword, EnumType = typeof(UriAuthenticationSupportedKeyword), RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public UriAuthenticationSupportedKeyword[] UriAuthenticationSupported {
            get {
                return GetValue<UriAuthenticationSupportedKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Name</br>
        /// OPTIONAL in [rfc8011].
        /// REQUIRED in [rfc2911].
        /// 
        /// This REQUIRED Printer Description attribute contains the site-specific 'name' of the Printer object.
        /// 
        /// This name differs from the Printer object's 'printer-uri-supported' attribute value in that it is both language-sensitive and unique within the system.  
        /// Spaces and non-alphanumeric characters SHOULD only be used when displayed to the user.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-name attribute is REQUIRED in [rfc8011] and OPTIONAL in [rfc2911].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.NameWithLanguage, AlternativeType = IppAttributeTag.NameWithoutLanguage, RequiredBy = RequiredByIpp.V11)]
        [StringLength(127)]
        public string PrinterName {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Location</br>
        /// REQUIRED in [rfc8011].
        /// OPTIONAL in [rfc2911].
        /// 
        /// WHERE RECOMMENDED if physical location provided; otherwise NOT RECOMMENDED.
        /// This text attribute identifies the physical location of the device, intended for end-users.
        /// 
        /// Many Printer administrators configure each device with a string to distinguish the device such as 'Southeast corner of fourth floor of building 65'. 
        /// This attribute allows administrators to list the physical location of this device for the end-user. 
        /// This attribute is useful in distinguishing between several devices of the same model within the same administrative domain.
        /// 
        /// This attribute has NO special semantics (e.g. identifying the device on a network map) and thus is intended to be human readable only 
        /// (Clients should NOT attempt to parse it).
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-location attribute is REQUIRED in [rfc8011] and OPTIONAL in [rfc2911].
        ///</summary>
        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage, RequiredBy = RequiredByIpp.V20)]
        [StringLength(127)]
        public string PrinterLocation {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Information</br>
        /// REQUIRED in [rfc8011].
        /// OPTIONAL in [rfc2911]. 
        /// 
        /// WHERE RECOMMENDED if printer-more-info is provided.
        /// This text attribute provides descriptive information about this physical device and/or options installed on it.
        /// 
        /// The information in this attribute could be discovery information that was obtained automatically because it is not always administratively naive. 
        /// 
        /// For example, this attribute could be a static description like 'Lexmark Optra S 1255' or could contain specific configuration information like 
        /// 'Node 3, Center Median, 2nd Floor, 225 Main St.'. 
        /// 
        /// As another example a printer could provide device specific configuration information like '40ppm, Finisher, 11x17 Paper Tray'. 
        /// These two examples demonstrate an administrator providing specific information and a product providing generic information 
        /// (although the first example could just be the default information without any additional administration). 
        /// 
        /// The administrator or the device (or both) could combine both generic and specific information in the attribute such as 
        /// 'Lexmark Optra S 1255 40ppm, Finisher, 11x17 Paper Tray'.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-info attribute is REQUIRED in [rfc8011] and OPTIONAL in [rfc2911].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage, RequiredBy = RequiredByIpp.V20)]
        [StringLength(127)]
        public string PrinterInfo {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>More Information</br>
        /// REQUIRED in [rfc8011].
        /// OPTIONAL in [rfc2911].
        /// 
        /// WHERE RECOMMENDED if printer-info is provided.
        /// This URI identifies a web or FTP server supplied by the manufacturer that Client software could provide to end-users for additional information about this device or its printer driver(s).
        /// 
        /// This URI is suitable for inclusion in a web browser page via a link.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-more-info attribute is REQUIRED in [rfc8011] and OPTIONAL in [rfc2911].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Uri, RequiredBy = RequiredByIpp.V20)]
        public Uri PrinterMoreInfo {
            get {
                return GetValue<Uri>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Driver Installer</br>
        /// OPTIONAL in all conformance requirements.
        /// 
        /// WHERE RECOMMENDED if a vendor-provided driver installer is available.
        /// 
        /// This URI identifies a web page, FTP directory, and/or downloadable software application that can be used to install drivers 
        /// and other software associated with the printer.  
        /// 
        /// This URI is suitable for inclusion in a web browser page via a link or for direct execution.
        /// 
        /// This attribute can be especially helpful for remote printers as it can provide an alternate path to driver installation.
        /// 
        /// OIDs: 
        ///     Not defined in RFC-2911. 
        ///     Defined in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Uri)]
        public Uri PrinterDriverInstaller {
            get {
                return GetValue<Uri>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Make-and-Model</br>
        /// OPTIONAL in [rfc8011], [rfc2911].
        /// 
        /// WHERE RECOMMENDED if printer-make-and-model-ready or printer-driver-installer-ready is supported; otherwise NOT RECOMMENDED.
        /// 
        /// This natural language text attribute identifies the manufacturer and model of the physical device.  
        /// It shall be in the form "make model", where "make" is the name of the manufacturer and "model" is the model name or number of the device.
        /// If the Printer object's 'printer-name' attribute is the same as the Printer's 'make and model', this attribute SHOULD NOT be supplied.
        /// 
        /// Some Client's utilize the contents of this attribute, if available, to pick the correct Printer driver for the Printer. 
        /// In addition, this attribute is used to guide the user in identifying the manufacturer and model of the device.
        /// 
        /// If the Printer object supports either or both of the 'printer-make-and-model-ready' or 'printer-driver-installer-ready' attributes, 
        /// then this attribute SHOULD be supported to allow the Client to determine which ready attribute to use.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-make-and-model attribute is OPTIONAL for both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage, RequiredBy = RequiredByIpp.V20)]
        [StringLength(127)]
        public string PrinterMakeAndModel {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer More Information Manufacturer</br>
        /// REQUIRED if value provided in the printer-more-info attribute, otherwise OPTIONAL in all conformance requirements.
        /// OPTIONAL if printer-more-info is provide, otherwise this attribute SHALL NOT be supplied.
        /// 
        /// This URI identifies the web page "home page" which can be provided automatically to users by a Client when they select the printer in a Client user interface.
        /// This web page, and any pages or resources that it links to, SHOULD contain information 
        /// specific to the make-and-model of printer identified by the 'printer-more-info-manufacturer' attribute.
        /// 
        /// OIDs: 
        ///     Not defined in RFC-2911. 
        ///     Defined in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Uri)]
        public Uri PrinterMoreInfoManufacturer {
            get {
                return GetValue<Uri>();
            }
            set {
                SetValue(value);
            }
        }

        #endregion

        #region Capabilities Attributes

        /// <summary>
        ///  <br>Printer States</br> 
        ///  REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the current state of the device.  
        /// The actual semantics of each value are implementation-specific, but the values are clearly defined in order to 
        /// provide Clients with a consistent interpretation of all Printer objects.  
        /// 
        /// OIDs: 
        ///     For full conformance the printer-state attribute is REQUIRED in both [rfc2911]] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(EnumType = typeof(PrinterState), RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Enum)]
        public PrinterState[] PrinterState {
            get {
                return GetValue<PrinterState[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Detailed State Reasons</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute provides additional detail about the current state of the device.
        /// 
        /// Default = none.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-state-reasons attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(EnumType = typeof(PrinterStateReasonsKeyword), Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public PrinterStateReasonsKeyword[] PrinterStateReasons {
            get {
                return GetValue<PrinterStateReasonsKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer State Message</br>
        /// OPTIONAL for all conformance requirements.
        /// 
        /// This text attribute provides status/progress messages from the device administrator to the Client intended for end-user consumption.  
        /// This attribute works in a similar fashion to the 'job-state-reasons' attribute, with the message text to be presented along with 
        /// the attribute value(s). 
        /// 
        /// Using this attribute the device administrator can provide a short 'alert' message to users or to indicate what is going on with the device.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the printer-state-message attribute is FORBIDDEN in [rfc2911] and OPTIONAL in [rfc8011].  
        ///     However, it is always suggested as the default 'display' if the printer-state attribute is ALERT.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage)]
        public string PrinterStateMessage {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Versions Supported</br>
        /// REQUIRED in [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the version numbers of the IPP protocol this device supports.  
        /// This attribute allows the Printer to indicate to the Client which version of IPP is supported.
        /// 
        /// OIDs: 
        ///     The attribute is REQUIRED in both [rfc2911] and [rfc8011].  For full conformance the printer-versions-supported attribute is REQUIRED in [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(EnumType = typeof(IppVersionSupportedKeyword), Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public string[] IppVersionsSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Operations Supported</br>
        /// REQUIRED in [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the IPP operations that this device supports.
        /// 
        /// OIDs: 
        ///     For full conformance the operations-supported attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>        
        [Category("Required")]
        [IppAttribute(EnumType = typeof(IppOperation), Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public IppOperation[] OperationsSupported {
            get {
                return GetValue<IppOperation[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Multiple Document Jobs Supported</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This 'boolean' Printer Description attribute identifies whether or not the target indicated in a Print-Job operation with a document-data group 
        /// allows a subsequent Send-Document or Send-URI operation with an additional document-data group to add an additional document to the Job object.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the multiple-document-jobs-supported attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Boolean, RequiredBy = RequiredByIpp.AirPrint)]
        public bool MultipleDocumentJobsSupported {
            get {
                return GetValue<bool>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Configured Charset</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the configured charset supported by the device, one of the charsets listed in the 'charset-supported' Printer Description attribute.
        /// 
        /// OIDs: 
        ///     For full conformance the charset-configured attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Charset, RequiredBy = RequiredByIpp.V11)]
        public string CharsetConfigured {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Charset List</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the charsets supported by the device.  Additional values may be registered by IANA according to [rfc2911] and [rfc8011].
        /// 
        /// OIDs: 
        ///     For full conformance the charset-supported attribute is REQUIRED in both [rfc2911] and in [rfc8011] except that the value us-ascii is NOT REQUIRED in [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Charset, IsOneSetOf = true, RequiredBy = RequiredByIpp.V11)]
        public string[] CharsetSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Configured Natural Language</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the configured natural language (see [rfc5646]) supported by the device, 
        /// one of the natural languages listed in the 'generated-natural-language-supported' Printer Description attribute.
        /// 
        /// OIDs: 
        ///     For full conformance the natural-language-configured attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.NaturalLanguage, RequiredBy = RequiredByIpp.V11)]
        public string NaturalLanguageConfigured {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Generated Natural Language Supported</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the natural languages supported 
        /// by the device for the generation of localized text attribute values (see [rfc5646]). Values may be registered IANA.
        /// 
        /// OIDs: 
        ///     For full conformance the generated-natural-language-supported attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.NaturalLanguage, IsOneSetOf = true, RequiredBy = RequiredByIpp.V11)]
        public string[] GeneratedNaturalLanguageSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Document Format Default</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// As suggested in [rfc2911], the document format used when a client-supplied document-format attribute is equal to 'application/octet-stream'.  
        /// It is RECOMMENDED for this attribute to be 'application/pdf' in [rfc8011] and 'application/vnd.cups-pdf' in [rfc2911]; 
        /// added in [pwg5100.3], 'application/PCLm' is also a RECOMMENDED value for [rfc8011].
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the document-format-default attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.MimeMediaType, RequiredBy = RequiredByIpp.V11)]
        public string DocumentFormatDefault {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.MimeMediaType, RequiredBy = RequiredByIpp.AirPrint)]
        public string DocumentFormatPreferred {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Document Format List</br>
        /// REQUIRED if mandatory format(s) are supported according to [rfc2911], [rfc8011]; or RECOMMENDED formats are supported according to [pwg5100.3]; otherwise OPTIONAL.
        /// 
        ///     Note: If the Printer object does not support any mandatory values for a specific conformance requirement, then the 
        ///     document-format-supported attribute MUST be supported.
        /// 
        /// This attribute identifies the document formats (MIME media types [rfc2046]) supported by the Printer object. 
        /// If identical content is available in multiple formats, the Client SHOULD choose to submit the format that appears earliest in this list.
        /// 
        /// OIDs: 
        ///     For full conformance the document-format-supported attribute is REQUIRED in [rfc8011] and OPTIONAL in [rfc2911].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.MimeMediaType, IsOneSetOf = true, RequiredBy = RequiredByIpp.V11)]
        public string[] DocumentFormatSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Accepting Jobs</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies whether the device is currently accepting new jobs as follows:
        ///     'true': Jobs are being accepted.
        ///     'false': No jobs are being accepted, which MAY mean that the Printer object is shutting down or shut down. 
        ///              Refer to the 'printer-state-reasons' attribute for more details.
        /// 
        /// Default = false
        /// 
        /// OIDs: 
        ///     For full conformance the printer-is-accepting-jobs attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Boolean, RequiredBy = RequiredByIpp.V11)]
        public bool PrinterIsAcceptingJobs {
            get {
                return GetValue<bool>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Queued Job Count</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the current number of 'pending', 'pending-held', 
        /// 'processing', or 'processing-stopped' Job objects for this Printer object.
        /// 
        /// OIDs: 
        ///     For full conformance the queued-job-count attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        [Range(0, int.MaxValue)]
        public int QueuedJobCount {
            get {
                return GetValue<int>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Message From Operator</br>
        /// OPTIONAL in both [rfc2911] and [rfc8011].
        /// 
        /// This text attribute provides a message from the operator, system administrator, or 'document owner' to end-users.  
        /// Using this attribute the operator can provide informational messages without changing the 'printer-state-message' attribute.  
        /// This attribute MAY be used in addition to the human readable 'printer-state-message' attribute.
        /// 
        /// Default = ''
        /// 
        /// Since IPP/1.1.
        /// 
        /// OIDs: 
        ///     For full conformance the printer-message-from-operator attribute is OPTIONAL in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage)]
        [StringLength(127)]
        public string PrinterMessageFromOperator {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Color Supported</br>
        /// REQUIRED in [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies whether the Printer object can accept color documents.
        /// 
        /// This attribute was added to address Client questions posed at IPP WG meetings.
        /// 
        /// OIDs: 
        ///     For full conformance the color-supported attribute is REQUIRED in [rfc8011] and FORBIDDEN in [rfc2911] (it is not in RFC2911).
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Boolean, RequiredBy = RequiredByIpp.V20)]
        public bool ColorSupported {
            get {
                return GetValue<bool>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>URI Schemes Supported</br>
        /// OPTIONAL in all conformance requirements.
        /// 
        /// This attribute identifies whether the Printer object supports the new Job Creation operations and the URI scheme(s) it supports.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        ///     Not defined in RFC-2911.  
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.UriScheme, IsOneSetOf = true)]
        public string[] ReferenceUriSchemesSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>PDL overrides Supported</br>
        /// REQUIRED in [rfc2911].
        /// OPTIONAL in [rfc8011].
        /// 
        /// This attribute identifies whether the administrator can override each Job object's document data format attribute when the document data is scanned.  
        /// If so, the content of a document submitted in the "not-attempted scanning order" SHALL, by definition, always scan and print correctly.  
        /// If this attribute is 'not-attempted', then the administrator cannot override the Job object's Document Format attribute.
        /// 
        /// Support for this attribute is REQUIRED if the "by-the-device" is included in the values of the 'ipp-features-supported' attribute.
        /// 
        /// Default = ‘not-attempted’
        /// 
        /// OIDs: 
        ///     For full conformance the pdl-override-supported attribute is FORBIDDEN in [rfc8011].  
        ///     It is also FORBIDDEN in [rfc2911], but it is required in every conformance Section in [rfc2911].
        /// </summary>
        [Category("Required")]
        [IppAttribute(EnumType = typeof(PdlOverrideSupportedKeyword), RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword)]
        public PdlOverrideSupportedKeyword[] PdlOverrideSupported {
            get {
                return GetValue<PdlOverrideSupportedKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer up time</br>
        /// REQUIRED for Printer objects in [rfc2911] and [rfc8011].
        /// 
        /// Default = 1
        /// 
        /// This attribute identifies the current time since the last re-initialization of the Printer object which had a configuration change per [rfc3805] (running, powered on, hardware reset, software reset, etc.).
        /// 
        /// OIDs: 
        ///     The attribute is REQUIRED for Printer objects in both [rfc2911] and [rfc8011].  
        ///     For full conformance the printer-up-time attribute is REQUIRED in [rfc2911] and FORBIDDEN in [rfc8011] (it is not in RFC2911).
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        [Range(1, int.MaxValue)]
        public int PrinterUpTime {
            get {
                return GetValue<int>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Current Time</br>
        /// REQUIRED in [rfc8011].
        /// 
        /// This attribute identifies the current date and time at the time the Get-Printer-Attributes Response is sent. 
        /// The value can be used by the Client to update its timestamps to be relative to the printer time.
        /// 
        /// OIDs: 
        ///     For full conformance the printer-current-time attribute is REQUIRED in [rfc8011] and FORBIDDEN in [rfc2911] (it is not in RFC2911).
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset PrinterCurrentTime {
            get {
                return GetValue<DateTimeOffset>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Multiple Operations Time Out</br>
        /// REQUIRED in [rfc2911] and [rfc8011].
        /// 
        /// This attribute identifies the time-out value in seconds used for Jobs that span multiple operations, or the time-out value 
        /// used for a Job where no more input data will be provided (the Close-Job operation is not yet supported, so it is not known 
        /// when a Job is 'closed').
        /// 
        /// OIDs: 
        ///     For full conformance the multiple-operation-time-out attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.AirPrint)]
        public int MultipleOperationTimeOut {
            get {
                return GetValue<int>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Compression Supported</br>
        /// REQUIRED in both [rfc2911] and [rfc8011].
        /// 
        /// This REQUIRED Printer Description attribute identifies the document compression algorithms the Printer object legacy supports.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the compression-supported attribute is REQUIRED in both [rfc2911] and [rfc8011].
        /// </summary>
        [Category("Required")]
        [IppAttribute(EnumType = typeof(CompressionSupportedKeyword), Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V11, IsOneSetOf = true)]
        public CompressionSupportedKeyword[] CompressionSupported {
            get {
                return GetValue<CompressionSupportedKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Job K Octets Supported</br>
        /// OPTIONAL in both [rfc2911] and [rfc8011].
        /// 
        /// This attribute identifies whether the Printer object constrains the size of the documents in a Job object.  
        /// The constraint is expressed as a range of octets.  
        /// Document data scanned by a proxy object in order for it to determine which printer is capable of printing a job is not counted 
        /// as octets consumed by the job.  
        /// The lower bound is typically 0; the upper bound is typically a platform specific value.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the job-k-octets-supported attribute is OPTIONAL in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers JobKOctetsSupported {
            get {
                return GetValue<RangeOfIntegers>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Job Impressions Supported</br>
        /// OPTIONAL in both [rfc2911] and [rfc8011].
        /// 
        /// This attribute identifies whether the Printer object constrains the number of impressions in a Job.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the job-impressions-supported attribute is OPTIONAL in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers JobImpressionsSupported {
            get {
                return GetValue<RangeOfIntegers>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Job Media Sheets Supported</br>
        /// OPTIONAL in both [rfc2911] and [rfc8011].
        /// 
        /// This attribute identifies whether the Printer object constrains the number of media sheets in a Job.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the job-media-sheets-supported attribute is OPTIONAL in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers JobMediaSheetsSupported {
            get {
                return GetValue<RangeOfIntegers>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V20)]
        [Range(0, int.MaxValue)]
        public int PagesPerMinute {
            get {
                return GetValue<int>();
            }
            set {
                SetValue(value);
            }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int PagesPerMinuteColor {
            get {
                return GetValue<int>();
            }
            set {
                SetValue(value);
            }
        }

        #endregion

        #region Job Policy Attributes

        /// <summary>
        /// <br>Job Hold Until Default</br>
        /// OPTIONAL in all conformance requirements.
        /// RECOMMENDED if Hold-Job support is provided (it's the only way to use these attributes...)
        /// 
        /// Default = ‘no-hold’
        /// 
        /// This attribute identifies the Printer object's default hold until value for a Job.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword)]
        public JobHoldUntilKeyword_Name JobHoldUntilDefault {
            get {
                return GetValue<JobHoldUntilKeyword_Name>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Job Hold Until Supported</br>
        /// OPTIONAL in all conformance requirements.
        /// 
        /// This attribute identifies the hold until values supported by the Printer object.  
        /// In addition, the type2 keyword 'named-time' is used to indicate support for holding 
        /// until one or more device-specific, or system administrator-specific, time(s) of day; these times are identified 
        /// by the 'job-hold-until-named' Printer attribute (see 'job-hold-until-named' for details).
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public JobHoldUntilKeyword_Name[] JobHoldUntilSupported {
            get {
                return GetValue<JobHoldUntilKeyword_Name[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Number Up Supported</br>
        /// OPTIONAL in both [rfc2911] and [rfc8011].
        /// 
        /// This attribute indentifies the sizes or number of page images the Printer object can place on each page of content 
        /// before the content is sent to the output device (such as a printer engine).
        /// 
        /// OIDs: 
        ///     For full conformance the number-up-supported attribute is OPTIONAL in both [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Integer, IsOneSetOf = true)]
        public int[] NumberUpSupported {
            get {
                return GetValue<int[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer media Default</br>
        /// OPTIONAL in all conformance requirements.
        /// 
        /// This attribute identifies the Printer object's default media.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20)]
        public string MediaDefault {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer media Ready</br>
        /// OPTIONAL in all conformance requirements.
        /// 
        /// This attribute identifies the media names the Printer object has immediate access to, 
        /// either in one of its input trays as determined by the 'media-source' attribute or in the finisher.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20)]
        public string[] MediaReady {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer media Supported</br>
        /// OPTIONAL in all conformance requirements.
        /// 
        /// This attribute identifies the media 'keyword' names for the media supported by the Printer object.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20)]
        public string[] MediaSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Copies Default</br>
        /// OPTIONAL in [rfc2911].
        /// OPTIONAL in [rfc8011].
        /// (but pretend they are required, because JobAttributes are selected as attributes to
        /// be put into the Job Ticket, which we pass out to the PrintPipe.)
        /// 
        /// Default = 1
        /// 
        /// This attribute identifies the default number of copies.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     For full conformance the copies-default attribute is OPTIONAL in [rfc2911] and [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V20)]
        [Range(1, int.MaxValue)]
        public int CopiesDefault {
            get {
                return GetValue<int>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Copies Supported</br>
        /// REQUIRED if 'copies' is supported; otherwise OPTIONAL.
        /// 
        /// Valid Values = An integer range of at least from 1:1 to 1:n
        /// 
        /// This attribute identifies the number of copies supported by the Printer object.  
        /// A lower bound of 1 IS REQUIRED when configuring this attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger, RequiredBy = RequiredByIpp.V20)]
        public RangeOfIntegers CopiesSupported {
            get {
                return GetValue<RangeOfIntegers>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Finishings Default</br>
        /// REQUIRED if this attribute is supported.
        /// 
        /// This 1setOf enum attribute specifies the default value for the 'finishings' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        ///     For full conformance the finishings-default attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V20, IsOneSetOf = true)]
        public Finishings[] FinishingsDefault {
            get {
                return GetValue<Finishings[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Finishings Supported</br>
        /// REQUIRED if this attribute is supported.
        /// 
        /// This 1setOf enum attribute specifies the values supported for the 'finishings' Job Template attribute. 
        /// 
        /// Each value corresponds to one or more non-Printer attributes that are never sent back to the Client.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        ///     For full conformance the finishings-supported attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V20)]
        public Finishings[] FinishingsSupported {
            get {
                return GetValue<Finishings[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Orientation Requested Default</br>
        /// REQUIRED if the printer-orientation-supported attribute value does not contain ALL of the first four 
        /// values of the 'orientation-requested' Job Template attribute (portrait, landscape, reverse-landscape, 
        /// reverse-portrait).
        /// 
        /// This enum attribute specifies the default value for the 'orientation-requested' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V20)]
        public OrientationRequested OrientationRequestedDefault {
            get {
                return GetValue<OrientationRequested>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Orientation Requested Supported</br>
        /// REQUIRED if supported.
        /// 
        /// This attribute specifies the values for the 'orientation-requested' Job Template attribute supported by the Printer object.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// 
        ///     For full conformance the orientation-requested-supported attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V20)]
        public OrientationRequested[] OrientationRequestedSupported {
            get {
                return GetValue<OrientationRequested[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Output Bin Default</br>
        /// REQUIRED if there are multiple output bins and support for selecting output bins is provided.
        /// This attribute specifies the default value for the 'output-bin' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20)]
        public string OutputBinDefault {
            get {
                return GetValue<string>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Output Bin Supported</br>
        /// REQUIRED if there are multiple output bins and support for selecting output bins is provided.
        /// 
        /// This attribute specifies the values supported for the 'output-bin' Job Template attribute. 
        /// The supplied values are up to 63 case-insensitive names from output-attributes registry.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        ///     For full conformance the output-bin-supported attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20)]
        public string[] OutputBinSupported {
            get {
                return GetValue<string[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Print Quality Default</br>
        /// REQUIRED if there are multiple print qualities and support for selecting print qualities is provided. 
        /// This attribute specifies the default value for the 'print-quality' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V20)]
        public PrintQuality PrintQualityDefault {
            get {
                return GetValue<PrintQuality>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Print Quality Supported</br>
        /// REQUIRED if there are multiple print qualities and support for selecting print qualities is provided.
        /// This attribute specifies the values supported for the 'print-quality' Job Template attribute. 
        /// 
        /// Each value corresponds to a non-Printer attribute that is never sent back to the Client.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// 
        ///     For full conformance the print-quality-supported attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V20, IsOneSetOf = true)]
        public PrintQuality[] PrintQualitySupported {
            get {
                return GetValue<PrintQuality[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Resolution Default</br>
        /// REQUIRED if there are multiple resolutions and support for selecting printer resolutions is provided. 
        /// 
        /// This Printer Description attribute specifies the default value for the 'printer-resolution' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Resolution, RequiredBy = RequiredByIpp.V20)]
        public Resolution PrinterResolutionDefault {
            get {
                return GetValue<Resolution>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Printer Resolution Supported</br>
        /// REQUIRED if there are multiple resolutions and support for selecting printer resolutions is provided.
        /// 
        /// This attribute specifies the values supported for the 'printer-resolution' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// 
        ///     For full conformance the printer-resolution-supported attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Resolution, IsOneSetOf = true, RequiredBy = RequiredByIpp.V20)]
        public Resolution[] PrinterResolutionSupported {
            get {
                return GetValue<Resolution[]>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Sides Default</br>
        /// REQUIRED 
        /// 
        /// This attribute specifies the default value for the 'sides' Job Template attribute.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20)]
        public SidesKeyword SidesDefault {
            get {
                return GetValue<SidesKeyword>();
            }
            set {
                SetValue(value);
            }
        }

        /// <summary>
        /// <br>Sides Supported</br>
        /// REQUIRED if supported
        /// 
        /// This attribute specifies an additional restriction on the values of the 'sides' Job Template attribute supported by the Printer object.
        /// 
        /// Since IPP/2.0.
        /// 
        /// OIDs: 
        /// 
        ///     Not defined in RFC-2911. 
        ///     Defined in [rfc8011] and in IANA @ https://www.iana.org/assignments/ipp-registrations/ipp-registrations.xhtml
        /// 
        ///     For full conformance the sides-supported attribute is REQUIRED in [rfc8011].
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V20, IsOneSetOf = true)]
        public SidesKeyword[] SidesSupported {
            get {
                return GetValue<SidesKeyword[]>();
            }
            set {
                SetValue(value);
            }
        }

        #endregion

        #endregion

        [Browsable(false)]
        public string CompactName {
            get; protected set;
        }
          
        [Browsable(false)]
        protected Uri Uri {
            get; set;
        }

        [Browsable(false)]
        protected Uri SecureUri {
            get; set;
        }

        [Browsable(false)]
        public IJobReleaser JobReleaser {
            get; set;
        }

        [Browsable(false)]
        public IJobDataStorageFactory JobDataStorageFactory {
            get; set;
        }

        [Browsable(false)]
        public IUserAuthenticator UserAuthenticator {
            get; set;
        }

        private bool paused;

        [Category("\tConfigurable")]
        public bool Paused {
            get {
                return paused;
            }
            set {
                if (paused != value) {
                    PrinterState = new[] { value ? ElteLix.IppCore.PrinterState.Stopped : ElteLix.IppCore.PrinterState.Idle };
                    PrinterStateReasons = new[] { value ? PrinterStateReasonsKeyword.PrinterStopped : PrinterStateReasonsKeyword.None };
                    paused = value;
                    FirePropertyChanged("Paused");
                }
            }
        }

        [Category("\tConfigurable")]
        public bool SupportAirPrint {
            get; set;
        }

        public override string ToString() {
            return PrinterName;
        }

        public void Customise(IEnumerable<IppAttribute> attributes) {
            foreach (var a in attributes) {
                Attributes[a.Name] = a;
            }
        }

        public IppAttribute TryGetAttribute(string name) {
            IppAttribute value;
            if (!Attributes.TryGetValue(name, out value)) {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Because the job resource exists in this case object, we need
        /// to make sure any extra content for the job has a chance to exit
        /// Then finally we can remove the job resource from memory.
        /// </summary>
        public override void Update() {
            PrinterCurrentTime = DateTimeOffset.Now;
            PrinterUpTime = GetSecondsElapsed();
            List<IppJobObject> tobeRemoved;
            lock (Jobs) {
                tobeRemoved = Jobs.Where(x => x.JobState == JobState.Aborted || x.JobState == JobState.Canceled || x.JobState == JobState.Completed)
                    .Where(x => DateTimeOffset.Now - x.DateTimeAtProcessing > TimeSpan.FromSeconds(MultipleOperationTimeOut))
                    .ToList();
            }
            lock (Jobs) {
                foreach (var j in tobeRemoved) {
                    Jobs.Remove(j);
                }
                QueuedJobCount = Jobs.Count(x => x.JobState <= JobState.ProcessingStopped);
            }
        }

        public bool MatchPrinterUri(Uri uri) {
            if (SupportAirPrint && uri.AbsolutePath.StartsWith("/ipp/print")) {
                return true;
            }
            return PrinterUriSupported.Any(x => Uri.Compare(uri, x, UriComponents.Path, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0);
        }

        public void ReleaseJob(IppJobObject job) {
            var releaser = JobReleaser;
            if (releaser != null) {
                var jobInfo = job.JobInfo;
                if (jobInfo?.JobDataStorage.JobDataLength > 0) {
                    releaser.ReleaseJob(job);
                }
            }
            job.MarkJobAsReleased();
        }

        public IppMessage ReplyTo(IppMessage request, CallContext callContext = null) {
            return ReplyToInternal(request, callContext);
        }

        private static readonly IppOperation[] JobRelatedOperations = new[] {
            IppOperation.SendDocument,
            IppOperation.CancelJob,
            IppOperation.GetJobAttributes,
            IppOperation.HoldJob,
            IppOperation.ReleaseJob,
            IppOperation.SetJobAttributes,
            IppOperation.CloseJob,
        };

        private HashSet<IppOperation> cachedOperationSupported;
        private static Dictionary<string, IppAttributeAttribute> reflectedAttributes;

        protected override Dictionary<string, IppAttributeAttribute> ReflectedIppAttributes {
            get {
                reflectedAttributes = reflectedAttributes ?? GetReflectedIppAttributes();
                return reflectedAttributes;
            }
        }

        private class UriAttributeTransformer {

            private readonly string hostAndPort;

            public UriAttributeTransformer(CallContext callContext) {
                hostAndPort = callContext?.Host;
            }

            public IppAttribute Transform(IppAttribute ia) {

                if (string.IsNullOrEmpty(hostAndPort)) {
                    return ia;
                }

                var host = hostAndPort.Split(':').First();
                var name = ia.Name;
                if (name == "printer-uri-supported" || name == "printer-icons" || name == "printer-more-info" || name == "printer-supply-info-uri") {
                    try {
                        var uris = ia.GetValue<Uri[]>().Select(x => new UriBuilder(x) { Host = host }.Uri).ToArray();
                        return new IppAttribute(IppAttributeTag.Uri, ia.Name, uris);
                    } catch {

                    }
                }

                return ia;
            }
        }

        private IppStatusCode ValidateRequest(IppMessage request, Uri requestUri) {

            if (request.RequestId == 0) {
                // PaperCut sends a request with request-id = 0, and value-tag = 0 (but no following tags).
                return IppStatusCode.ClientErrorBadRequest;
            }

            cachedOperationSupported = cachedOperationSupported ?? new HashSet<IppOperation>(OperationsSupported);
            if (!cachedOperationSupported.Contains(request.OperationId)) {
                return IppStatusCode.ServerErrorOperationNotSupported;
            }

            if (requestUri != null && requestUri.AbsolutePath == "/" && request.OperationId != IppOperation.GetPrinterAttributes) {
                return IppStatusCode.ClientErrorNotFound;
            }

            var opAttr = request.OperationAttributes;
            if (opAttr.Count < 2) {
                return IppStatusCode.ClientErrorBadRequest;
            }

            if (opAttr[0].Name != "attributes-charset" || opAttr[1].Name != "attributes-natural-language") {
                return IppStatusCode.ClientErrorBadRequest;
            }

            if (IppVersionsSupported.Select(x => new Version(x)).All(x => x != request.Version)) {
                return IppStatusCode.ServerErrorVersionNotSupported;
            }

            if (JobRelatedOperations.Any(x => x == request.OperationId)) {
                if (request.GetOperationAttr("printer-uri") == null || request.GetOperationAttr("job-id") == null) {
                    if (request.GetOperationAttr("job-uri") == null) {
                        // There is no way to identify the job.
                        return IppStatusCode.ClientErrorBadRequest;
                    }
                    if (request.GetOperationAttr("job-id") != null) {
                        // For recalcitrant Client's that specify the job-uri, the job-id MUST not be there.
                        return IppStatusCode.ClientErrorBadRequest;
                    }
                }
            } else if (request.OperationId == IppOperation.CancelMyJobs) {
                if (request.GetOperationAttr("printer-uri") == null || request.GetOperationAttr("job-uri") != null) {
                    return IppStatusCode.ClientErrorBadRequest;
                }
            } else if (request.OperationAttributes.All(x => x.Name != "printer-uri")) {
                // PrintCUPS ends with us here because we used job-uri instead of printer-uri.
                return IppStatusCode.ClientErrorBadRequest;
            }

            if (!CheckDocumentFormat(request)) {
                return IppStatusCode.ClientErrorDocumentFormatNotSupported;
            }

            if (!CheckCompressionFormat(request)) {
                return IppStatusCode.ClientErrorCompressionNotSupported;
            }

            return IppStatusCode.StatusOk;
        }

        private bool CheckDocumentFormat(IppMessage request) {
            if (request.OperationId == IppOperation.PrintJob ||
                request.OperationId == IppOperation.PrintUri ||
                request.OperationId == IppOperation.SendDocument ||
                request.OperationId == IppOperation.SendUri ||
                request.OperationId == IppOperation.ValidateJob ||
                request.OperationId == IppOperation.GetJobAttributes
            ) {

                // https://www.pwg.org/ipp/ippfaxout.pdf
                // https://tools.ietf.org/html/rfc3382

                var opDocFormat = request.GetOperationAttr("document-format");
                var formatRequested = opDocFormat?.GetValue<string>();
                return string.IsNullOrEmpty(formatRequested) || DocumentFormatSupported.Any(x => string.Compare(x, formatRequested, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return true;
        }

        private bool CheckCompressionFormat(IppMessage request) {
            if (request.OperationId == IppOperation.PrintJob ||
                request.OperationId == IppOperation.PrintUri ||
                request.OperationId == IppOperation.SendDocument ||
                request.OperationId == IppOperation.SendUri ||
                request.OperationId == IppOperation.ValidateJob
            ) {

                var opDocCompression = request.GetOperationAttr("compression");
                var compressionRequest = opDocCompression?.GetValue<CompressionSupportedKeyword>();
                return compressionRequest == null || CompressionSupported.Any(x => x == compressionRequest);
            }
            return true;
        }

        private string AuthenticateUser(CallContext callContext) {

            var auth = UserAuthenticator;

            if (auth != null) {

                var mode = auth.Mode;

                switch (mode) {

                    case UserAuthenciationMode.None:
                        return null;

                    case UserAuthenciationMode.Basic:
                    case UserAuthenciationMode.UrlEmbedded:
                        if (mode == UserAuthenciationMode.Basic && (callContext == null || callContext.BasicCredential == null)) {
                            throw new UnauthorizedAccessException("Unauthorized");
                        }
                        var result = auth.Authenticate(callContext);
                        if (string.IsNullOrEmpty(result)) {
                            throw new UnauthorizedAccessException("Forbidden");
                        }
                        return result;
                }
            }

            return null;
        }

        /// <summary>
        /// This is an IPP response builder.  It calls the handlers of "IPP Msg" requests.
        /// 
        ///   1. Check for bad requests
        ///   2. Call a handler corresponding to the request.
        ///   3. The handler will create job-attributes, printer-attributes, and/or unsupported-attributes 
        ///   that will alter the content of the reply back to the client. The client monitors the response
        ///   to determine that the request was successful or not.
        /// </summary>
        private IppMessage ReplyToInternal(IppMessage request, CallContext callContext) {

            var reply = new IppMessage(ValidateRequest(request, callContext?.RequestUri), request.RequestId, request.Version);
            if (reply.StatusCode != IppStatusCode.StatusOk) {
                return reply;
            }

            var required = SupportAirPrint ? RequiredByIpp.AirPrint : request.Version >= new Version(2, 0) ? RequiredByIpp.V20 : RequiredByIpp.V11;

            switch (request.OperationId) {

                case IppOperation.PrintJob:
                case IppOperation.CreateJob:
                    var authenticatedUsername = AuthenticateUser(callContext);

                    var attrRequestingUserName = request.GetOperationAttr("requesting-user-name");
                    if (attrRequestingUserName == null) {
                        // Required by RFC Table 3,      OPTIONAL in RFC 8011
                        // If it is not supplied the LPD module uses it's printer name.
                        reply.StatusCode = IppStatusCode.ClientErrorBadRequest;
                        break;
                    }

                    var finishings = request.GetJobAttr("finishings")?.GetValue<Finishings[]>();
                    var jobFromApp = new JobInfo {

                        JobName = request.GetOperationAttr("job-name")?.GetValue<string>(),

                        OriginatingUsername = attrRequestingUserName.GetValue<string>(),
                        AuthenticatedUsername = authenticatedUsername,

                        Media = GetMedia(request),
                        Finishings = finishings == null ? null : string.Join(",", finishings.Select(x => x.CamelCaseToDashSeparated())),

                        DocumentName = request.GetOperationAttr("document-name")?.GetValue<string>(),
                        DocumentFormat = request.GetOperationAttr("document-format")?.GetValue<string>(),

                        Mono = (request.GetJobAttr("print-color-mode")?.GetValue<string>() ?? "").IndexOf("mono", StringComparison.OrdinalIgnoreCase) >= 0,

                        DuplexRequested = request.GetJobAttr("sides")?.GetValue<string>(),
                        Copies = request.GetJobAttr("copies")?.GetValue<int>() ?? 1,
                        NumberUp = request.GetJobAttr("number-up")?.GetValue<int>() ?? 1,
                        IppProperties = PackJobAttributes(request),
                        JobDataStorage = request.JobDataStorage
                    };

                    var ippJob = new IppJobObject(this, jobFromApp);

                    lock (Jobs) {
                        Jobs.Add(ippJob);
                    }

                    if (request.OperationId == IppOperation.PrintJob) {

                        ippJob.NumberOfDocuments = 1;

                        var holdUntil = request.GetJobAttr("job-hold-until")?.GetValue<string>();
                        if (Paused) {
                            ippJob.JobState = JobState.Pending;
                            ippJob.JobStateReasons = new[] { JobStateReasonsKeyword.PrinterStopped };
                        } else if (holdUntil != null && holdUntil != "no-hold") {
                            ippJob.JobState = JobState.PendingHeld;
                            ippJob.JobStateReasons = new[] { JobStateReasonsKeyword.JobHoldUntilSpecified };
                        } else {
                            ReleaseJob(ippJob);
                        }
                    }

                    reply.JobAttributes.AddRange(ippJob.GetAttributes(true, required));
                    break;

                case IppOperation.GetJobs:
                    var limitAttr = request.GetOperationAttr("limit");    // restricts the length of the response. for example limit=1 to get the first job
                    var limit = limitAttr == null ? int.MaxValue : Math.Max(1, limitAttr.GetValue<int>());
                    var requested = GetExplictlyRequestedAttributeNames(request, out var expanded);
                    requested = requested == null || requested.Length == 0 ? new[] { "job-id", "job-uri" } : requested;
                    var myJobsOnly = request.GetOperationAttr("my-jobs")?.GetValue<bool>() ?? false;
                    var requestingUserName = request.GetOperationAttr("requesting-user-name")?.GetValue<string>();
                    var whichJobs = request.GetOperationAttr("which-jobs")?.GetValue<WhichJobsKeyword>();

                    lock (Jobs) {
                        foreach (var j in Jobs) {
                            if (myJobsOnly && string.Compare(requestingUserName, j.JobOriginatingUserName, StringComparison.OrdinalIgnoreCase) != 0) {
                                continue;
                            }
                            if (whichJobs != null) {
                                if (whichJobs == WhichJobsKeyword.Completed && j.JobState < JobState.Canceled) {
                                    continue;
                                }
                                if (whichJobs == WhichJobsKeyword.NotCompleted && j.JobState >= JobState.Canceled) {
                                    continue;
                                }
                            }
                            if (limit-- == 0) {
                                break;
                            }
                            reply.JobAttributes.AddRange(j.GetAttributes(expanded, required, requested));
                        }
                    }
                    break;

                case IppOperation.GetPrinterAttributes:
                    requested = GetExplictlyRequestedAttributeNames(request, out expanded);
                    var transformer = new UriAttributeTransformer(callContext);
                    var queryResult = GetAttributes(expanded, required, requested).ToList();
                    reply.PrinterAttributes.AddRange(queryResult.Where(x => x.Tag != IppAttributeTag.Unsupported).Select(x => transformer.Transform(x)));
                    reply.UnsupportedAttributes.AddRange(queryResult.Where(x => x.Tag == IppAttributeTag.Unsupported));
                    break;

                case IppOperation.SendDocument:
                case IppOperation.CancelJob:
                case IppOperation.GetJobAttributes:
                case IppOperation.HoldJob:
                case IppOperation.ReleaseJob:
                case IppOperation.SetJobAttributes:
                case IppOperation.CloseJob:
                    var jobId = request.GetOperationAttr("job-id")?.GetValueNoThrow<int>() ?? -1;
                    var jobUri = request.GetOperationAttr("job-uri")?.GetValueNoThrow<Uri>();

                    IppJobObject targetJob;
                    lock (Jobs) {
                        targetJob = Jobs.FirstOrDefault(x => x.Match(jobId, jobUri));
                    }

                    if (targetJob == null) {
                        reply.StatusCode = IppStatusCode.ClientErrorNotFound;
                        break;
                    }

                    targetJob.HandleRequest(request, reply, callContext);
                    break;

                case IppOperation.CancelMyJobs:

                    var cancellingUserName = request.GetOperationAttr("requesting-user-name")?.GetValueNoThrow<string>();
                    if (cancellingUserName == null) {
                        reply.StatusCode = IppStatusCode.ClientErrorBadRequest;
                        break;
                    }

                    lock (Jobs) {
                        foreach (var userJob in Jobs.Where(x => x.JobOriginatingUserName == cancellingUserName && x.JobState <= JobState.ProcessingStopped)) {
                            userJob.HandleRequest(request, reply, callContext);
                        }
                    }
                    break;

                case IppOperation.PrintUri:
                case IppOperation.SendUri:
                case IppOperation.RestartJob:
                    reply.StatusCode = IppStatusCode.ServerErrorOperationNotSupported;
                    break;

                case IppOperation.PausePrinter:
                case IppOperation.ResumePrinter:
                    AuthenticateUser(callContext);
                    Paused = request.OperationId == IppOperation.PausePrinter;
                    break;

                case IppOperation.IdentifyPrinter:
                    Console.Beep();
                    break;

                case IppOperation.ValidateJob:
                    break;

                default:
                    reply.StatusCode = IppStatusCode.ServerErrorOperationNotSupported;
                    break;
            }

            if (reply.UnsupportedAttributes.Count > 0 && (int)reply.StatusCode < IppStatusCodeCategory.ErrorInformational) {
                reply.StatusCode = IppStatusCode.StatusOkIgnoredOrSubstitutedAttributes;
            }

            return reply;
        }

        private string PackJobAttributes(IppMessage request) {
            // Ticket decorating, we add the IPP info to the job ticket
            // That way the PrintTicket will be able to persist the things that eventually we print.
            var jobAttrRequest = new IppMessage(request.OperationId) { Version = request.Version };
            jobAttrRequest.OperationAttributes.Clear();
            jobAttrRequest.OperationAttributes.AddRange(request.OperationAttributes);
            jobAttrRequest.PrinterAttributes.AddRange(request.PrinterAttributes);
            jobAttrRequest.JobAttributes.AddRange(request.JobAttributes);
            return IppMessage.Pack(jobAttrRequest);
        }

        private string GetMedia(IppMessage request) {
            var media = request.GetJobAttr("media")?.GetValue<string>();
            if (string.IsNullOrEmpty(media)) {
                var mediaCol = request.GetJobAttr("media-col")?.GetValue<Collection>();
                if (mediaCol == null) {
                    return media;
                }
                media = mediaCol.FirstOrDefault(x => x.Name == "media-key")?.GetValue<string>();
                if (!string.IsNullOrEmpty(media)) {
                    return media;
                }
                var mediaSize = mediaCol.FirstOrDefault(x => x.Name == "media-size");
                var width = mediaSize?.GetValue<Collection>()?.First(a => a.Name == "x-dimension").GetValue<int>() ?? 0;
                var height = mediaSize?.GetValue<Collection>()?.First(a => a.Name == "y-dimension").GetValue<int>() ?? 0;
                media = MediaCollection.MatchDatabaseBySize(width, height)?.MediaKey;
            }

            return media;
        }

    }
}
