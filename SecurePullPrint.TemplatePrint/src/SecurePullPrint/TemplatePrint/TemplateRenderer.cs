/*
 * Turns print data into a WPF visual and prints it, picking the XAML layout from a zip of override
 * templates, the assembly's embedded resources, inline text or a downloaded file. RenderToQueue
 * builds the Grid through RenderToGrid, sizes and lays it out to the printer's printable area,
 * then sends it to the queue. RenderToGrid parses the chosen XAML and binds it to a wrapper
 * holding texts, QR code brushes and downloaded images. The override set, its version and its
 * variant are loaded from the zip in the override folder at three points: at construction, after
 * UpdateTemplateOverrides copies a new zip in, and when a file watcher sees the zip change. All
 * such loads run under one lock, and rendering must run on an STA thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Printing;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using ElteLix.SecurePullPrint.Core;

namespace SecurePullPrint.TemplatePrint
{
    public class TemplateRenderer
    {
        /// <summary>
        /// Only this file name in the override folder is read as the template package, and watcher
        /// events for any other file name are ignored.
        /// </summary>
        const string zipFileName = "PrintTemplates.zip";
        /// <summary>
        /// Serialises every call to LoadTemplateOverrides, whether it comes from the constructor,
        /// UpdateTemplateOverrides or watcher callbacks on other threads.
        /// </summary>
        readonly object lockObj = new object();
        /// <summary>
        /// Holds Environment.TickCount at the end of the last load attempt, and is set even when
        /// that attempt failed; watcher-triggered loads within 2000 ms of it are skipped.
        /// </summary>
        int lastSync = 0;

        /// <summary>
        /// Loads any existing zip right away, which also subscribes the watcher when the folder
        /// exists. If the folder is missing now, no watcher is set up until UpdateTemplateOverrides
        /// creates it and reloads.
        /// </summary>
        public TemplateRenderer(string templateOverrideFolder, string branding)
        {
            this.Branding = branding;
            this.TemplateOverrideFolder = templateOverrideFolder;

            lock (this.lockObj)
            {
                this.LoadTemplateOverrides();
            }

            Logger.Log($"[TemplateRenderer.ctor] Constructed with overrideFolder:{templateOverrideFolder} for '{branding}'");
        }

        /// <summary>
        /// Taken from the 'version' line of the zip's manifest; stays null until a zip with a
        /// non-empty version has loaded.
        /// </summary>
        public string SharedTemplateVersion { get; private set; }

        public string TemplateOverrideFolder { get; }

        /// <summary>
        /// Keyed case-insensitively by zip entry file name including its extension, e.g.
        /// 'Receipt.xaml'. A load replaces the whole dictionary rather than editing it.
        /// </summary>
        Dictionary<string, string> templateOverrides = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);     // <template_id, xaml>

        public string Branding { get; }

        public WebProxy WebProxy { get; set; }

        /// <summary>
        /// Called with the new variant only when a load changes it; a load inside the constructor
        /// runs before this can be assigned.
        /// </summary>
        public Action<string> OnTemplateVariantChanged { private get; set; }

        string templateVariant;
        public string TemplateVariant
        {
            get => this.templateVariant;
            private set
            {
                // The field starts null, so the first load that sets an empty variant still counts
                // as a change.
                if (this.templateVariant != value)
                {
                    this.templateVariant = value;
                    this.OnTemplateVariantChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// True when the name, alone or with the branding prefix, is an override key, or when any
        /// embedded resource name ends with it.
        /// </summary>
        public bool TemplateExists(string template)
        {
            return 
                this.templateOverrides.ContainsKey(template) ||
                this.templateOverrides.ContainsKey(this.Branding + "-" + template) ||
                !string.IsNullOrEmpty(this.GetResourceName(template));
        }

        #region Public Rendering

        /// <summary>
        /// Parses the XAML chosen by GetXaml, requires a Grid root, and sets a
        /// BindableTemplatePrintData as DataContext. Building that context renders QR codes and
        /// downloads images synchronously, so network errors surface here.
        /// </summary>
        public Grid RenderToGrid(TemplatePrintData templatePrintData)
        {
            if (templatePrintData == null)
            {
                throw new ArgumentNullException(nameof(templatePrintData));
            }

            this.EnsureSTAThread();
            var grid = XamlReader.Parse(GetXaml(templatePrintData)) as Grid ?? throw new InvalidOperationException("Template root element must be a Grid.");
            grid.DataContext = new BindableTemplatePrintData(templatePrintData, this);
            return grid;
        }

        public void RenderToQueue(PrintQueue printQueue, TemplatePrintData templatePrintData, string jobName, PrintTicket printTicket = null)
        {
            if (printQueue == null)
            {
                throw new ArgumentNullException(nameof(printQueue));
            }

            if (templatePrintData == null)
            {
                throw new ArgumentNullException(nameof(templatePrintData));
            }

            this.EnsureSTAThread();
            var sw = Stopwatch.StartNew();
            // The dialog is never shown; it only supplies the printable area for the given queue
            // and ticket and sends the visual.
            var printDialog = new PrintDialog();
            printDialog.PrintQueue = printQueue;
            if (printTicket != null)
            {
                printDialog.PrintTicket = printTicket;
            }

            Size size = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            var grid = this.RenderToGrid(templatePrintData);
            // The grid is not hosted in a window, so it must be sized, measured, arranged and
            // updated by hand; otherwise layout and bindings would not be resolved before
            // PrintVisual captures it.
            grid.Width = size.Width;
            grid.Height = size.Height;
            grid.Measure(size);
            grid.Arrange(new Rect(new Point(), size));
            grid.UpdateLayout();
            Logger.Log($"[TemplateRenderer.RenderToQueue] Layout and binding done. {sw.ElapsedMilliseconds}ms elapsed.");
            printDialog.PrintVisual(grid, jobName);
            Logger.Log($"[TemplateRenderer.RenderToQueue] Print visual done. {sw.ElapsedMilliseconds}ms elapsed.");
        }

        /// <summary>
        /// Copies the zip over any previous one, creating the folder if needed, then reloads at
        /// once without the 2-second skip. Watcher events raised by the copy also reach
        /// OverrideSourceFile_Changed, and the lock serialises those reloads with this one.
        /// </summary>
        public void UpdateTemplateOverrides(string zipFileToCopy)
        {
            if (string.IsNullOrEmpty(this.TemplateOverrideFolder))
            {
                Logger.Log($"[TemplateRenderer.UpdateTemplateOverrides] Skip, since TemplateOverrideFolder is empty.");
                return;
            }
            
            if (!Directory.Exists(this.TemplateOverrideFolder))
            {
                Directory.CreateDirectory(this.TemplateOverrideFolder);
            }

            File.Copy(zipFileToCopy, Path.Combine(this.TemplateOverrideFolder, zipFileName), true);
            Logger.Log($"[TemplateRenderer.UpdateTemplateOverrides] Templates saved.");

            lock (this.lockObj)
            {
                this.LoadTemplateOverrides();
            }
        }

        /// <summary>
        /// Draws a square width-by-width bitmap at the given dpi with medium error correction and a
        /// two-module quiet zone fitted to the pixel width; with the defaults that is a 360×360
        /// image at 96 dpi. Freezing makes it read-only so it can be used from other threads.
        /// </summary>
        public static ImageSource GenerateQrCode(string str, int width = 360, int dpi = 96)
        { 
            var bitmap = new WriteableBitmap(width, width, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32, null);
            QrCode qrCode = new QrEncoder(ErrorCorrectionLevel.M).Encode(str);
            WriteableBitmapRenderer renderer = new WriteableBitmapRenderer(new FixedCodeSize(bitmap.PixelWidth, QuietZoneModules.Two));
            renderer.Draw(bitmap, qrCode.Matrix);
            bitmap.Freeze();
            return bitmap;
        }

        #endregion

        #region Private Rendering

        /// <summary>
        /// WPF elements and PrintDialog need an STA thread. This method only checks and throws; it
        /// does not marshal the call.
        /// </summary>
        private void EnsureSTAThread()
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException("STA thread required for template print");
            }
        }

        /// <summary>
        /// The optional flag is passed only by the watcher handler.
        /// </summary>
        void LoadTemplateOverrides(bool skipWhenTooFrequent = false)
        {
            if (string.IsNullOrEmpty(this.TemplateOverrideFolder))
            {
                return;
            }

            // Example: if the last load ended at tick 10000, an event at 11500 gives 1500 and is
            // skipped, while one at 12500 gives 2500 and reloads.
            if (skipWhenTooFrequent && Math.Abs(Environment.TickCount - lastSync) < 2000)
            {
                return;     // Necessary because a zip unpacking triggers multiple file change events.
            }

            try
            {
                // The watcher is detached while the zip is read and reattached in finally, so file
                // events raised in the meantime are not handled.
                this.SubscribeFileChangedEvent_NoThrow(false);
                string soucePath = Path.Combine(this.TemplateOverrideFolder, zipFileName);
                if (File.Exists(soucePath))
                {
                    using (ZipArchive zipArchive = ZipFile.OpenRead(soucePath))
                    {
                        string manifestVersion = null;
                        string templateVariant = "";
                        Dictionary<string, string> output = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                        // Entry names are matched without their folder path, so a template in a
                        // subfolder is keyed by its file name, and a later entry with the same
                        // name replaces an earlier one.
                        foreach (var zipEntry in zipArchive.Entries)
                        {
                            if (string.Compare(zipEntry.Name, "Manifest.txt", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // The manifest lookup is case-sensitive, so only a line whose key
                                // is exactly 'version' counts.
                                ZipEntryReadTextAsDictionary(zipEntry).TryGetValue("version", out manifestVersion);
                            }
                            else if (string.Compare(zipEntry.Name, "TemplateVariant.txt", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                templateVariant = ZipEntryReadAllString(zipEntry).Trim();
                            }
                            else if (zipEntry.Name?.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase) ?? false)
                            {
                                output[zipEntry.Name] = ZipEntryReadAllString(zipEntry);
                            }
                            else
                            {
                                Logger.Log($"[TemplateRenderer.LoadTemplateOverrides] Omitting {zipEntry.FullName} in the zip file.");
                            }
                        }

                        // A zip without a non-empty manifest version changes nothing: the previous
                        // version, variant and templates stay in use. Otherwise all three are
                        // replaced together.
                        if (!string.IsNullOrEmpty(manifestVersion))
                        {
                            this.SharedTemplateVersion = manifestVersion;
                            this.TemplateVariant = templateVariant;
                            this.templateOverrides = output;
                            Logger.Log($"[TemplateRenderer.LoadTemplateOverrides] Version '{manifestVersion}' Loaded, variant={ this.templateVariant}, templates Count={output.Count}.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, which leaves the previous overrides in place.
                Logger.LogError("[TemplateRenderer.LoadTemplateOverrides] Exception: {0}", e.Message);
            }
            finally
            {
                this.SubscribeFileChangedEvent_NoThrow(true);
                this.lastSync = Environment.TickCount;
            }
        }

        FileSystemWatcher overrideSourceWatcher;
        private void SubscribeFileChangedEvent_NoThrow(bool subscribe)
        {
            try
            {
                if (subscribe && Directory.Exists(this.TemplateOverrideFolder))
                {
                    // The watcher is created once and reused. Each load removes the handlers
                    // before adding them again, so they stay attached once.
                    this.overrideSourceWatcher = this.overrideSourceWatcher ?? new FileSystemWatcher(this.TemplateOverrideFolder) { EnableRaisingEvents = true };
                    this.overrideSourceWatcher.Changed += this.OverrideSourceFile_Changed;
                    this.overrideSourceWatcher.Created += this.OverrideSourceFile_Changed;
                    this.overrideSourceWatcher.Renamed += this.OverrideSourceFile_Changed;
                    Logger.Log($"[TemplateRenderer.SubscribeFileChangedEvent_NoThrow] Subscribed to folder '{this.TemplateOverrideFolder}'");
                }

                if (!subscribe && this.overrideSourceWatcher is FileSystemWatcher watcher)
                {
                    watcher.Changed -= this.OverrideSourceFile_Changed;
                    watcher.Created -= this.OverrideSourceFile_Changed;
                    watcher.Renamed -= this.OverrideSourceFile_Changed;
                    Logger.Log($"[TemplateRenderer.SubscribeFileChangedEvent_NoThrow] Un-subscribed to folder '{this.TemplateOverrideFolder}'");
                }
            }
            catch (Exception e)
            {
                Logger.LogError("[TemplateRenderer.SubscribeFileChangedEent] Failed to {0} {1}: {2}", subscribe ? "subscribe" : "un-subscribe", this.TemplateOverrideFolder, e.Message);
            }
        }

        private void OverrideSourceFile_Changed(object sender, FileSystemEventArgs e)
        {
            // Reloads under the lock with the 2-second skip, because unpacking or copying the zip
            // raises several events.
            if (string.Compare(zipFileName, e.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lock(this.lockObj)
                {
                    this.LoadTemplateOverrides(true);
                }
            }
        }

        static string ZipEntryReadAllString(ZipArchiveEntry zipEntry)
        {
            using (StreamReader stream = new StreamReader(zipEntry.Open()))
            {
                return stream.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads 'key=value' lines, so 'version = 3.1' gives 'version' → '3.1'. A line with no '='
        /// or more than one keeps its key with a null value. Empty keys and a key that is exactly
        /// '#' are dropped, a repeated key keeps its last value, and keys compare case-sensitively.
        /// </summary>
        static IDictionary<string, string> ZipEntryReadTextAsDictionary(ZipArchiveEntry zipEntry)
        {
            var output = new Dictionary<string, string>();
            using (StreamReader stream = new StreamReader(zipEntry.Open()))
            {
                var line = stream.ReadLine();
                while (line != null)
                {
                    var split = line.Split(new[] { '=' });
                    var name = split[0].Trim();
                    string value = split.Length == 2 ? split[1].Trim() : null;

                    if (!string.IsNullOrEmpty(name) && name != "#")
                    {
                        output[name] = value;
                    }

                    line = stream.ReadLine();
                }
            }

            return output;
        }

        /// <summary>
        /// Xaml uses the template text itself and XamlFromUri treats it as a URL. ImageFromUri uses
        /// the embedded ImageHost layout, while BindableTemplatePrintData downloads the template
        /// URL as the image.
        /// </summary>
        private string GetXaml(TemplatePrintData templatePrintData)
        {
            switch (templatePrintData.TemplatePrintType)
            {
                case TemplatePrintType.Shared:
                    return this.GetSharedXaml(templatePrintData.Template);
                case TemplatePrintType.Xaml:
                    return templatePrintData.Template;
                case TemplatePrintType.XamlFromUri:
                    return this.DownloadXaml(templatePrintData.Template);
                case TemplatePrintType.ImageFromUri:
                    return this.GetXamlFromResource("ImageHost.xaml");
                default:
                    throw new NotImplementedException("Not yet implemented: " + templatePrintData.TemplatePrintType);
            }
        }

        /// <summary>
        /// Embedded resource names carry a namespace prefix, so matching is by suffix. The
        /// preference order is the branding-prefixed name, then the name with the fixed prefix in
        /// the code, then any name ending with the given one; the result is null when none match.
        /// </summary>
        private string GetResourceName(string name)
        {
            IEnumerable<string> allResources = Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .Where(x => x.EndsWith(name, StringComparison.OrdinalIgnoreCase));

            return
                allResources.FirstOrDefault(x => x.EndsWith(this.Branding + "-" + name, StringComparison.OrdinalIgnoreCase)) ??
                allResources.FirstOrDefault(x => x.EndsWith("Evritro-" + name, StringComparison.OrdinalIgnoreCase)) ??
                allResources.FirstOrDefault(x => x.EndsWith(name, StringComparison.OrdinalIgnoreCase)) ??
                allResources.FirstOrDefault();
        }

        /// <summary>
        /// Lookup order is the branding-prefixed override, then the plain override, then embedded
        /// resources. For example, branding 'B' and 'Label.xaml' check 'B-Label.xaml', then
        /// 'Label.xaml', then resources.
        /// </summary>
        private string GetSharedXaml(string name)
        {
            string xaml;
            if (this.templateOverrides?.TryGetValue(this.Branding + "-" + name, out xaml) ?? false)
            {
                return xaml;
            }

            if (this.templateOverrides?.TryGetValue(name, out xaml) ?? false)
            {
                return xaml;
            }

            return this.GetXamlFromResource(name);
        }

        /// <summary>
        /// Returns null when no resource matches.
        /// </summary>
        private string GetXamlFromResource(string name)
        {
            string resourceName = GetResourceName(name);
            if (!string.IsNullOrEmpty(resourceName)) {
                 using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)))
                 {
                     return reader.ReadToEnd();
                 }
            }
            else
            {
                return null;
            }
        }

        private string DownloadXaml(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Proxy = this.WebProxy;
                var xaml = wc.DownloadString(url);
                Logger.Log("[PageBuilder.DownloadXaml] Xaml downloaded from '{0}'", url);
                return xaml;
            }
        }

        private BitmapImage DownloadImage(string url)
        {
            byte[] data;
            using (var wc = new WebClient())
            {
                wc.Proxy = this.WebProxy;
                data = wc.DownloadData(url);
            }

            // OnLoad decodes the whole image during EndInit, so the image no longer needs the
            // stream afterwards.
            var image = new BitmapImage { CacheOption = BitmapCacheOption.OnLoad };

            image.BeginInit();
            image.StreamSource = new MemoryStream(data);
            image.EndInit();

            Logger.Log("[PageBuilder.DownloadImage] Image downloaded from '{0}'", url);
            return image;
        }

        /// <summary>
        /// Builds a vector brush rather than a bitmap, sized to the given width with a two-module
        /// quiet zone, and frozen like the output of GenerateQrCode.
        /// </summary>
        private DrawingBrush RenderQrCode(string code, int width)
        {
            QrCode qrCode = new QrEncoder(ErrorCorrectionLevel.M).Encode(code);
            DrawingBrush drawingBrush = new DrawingBrushRenderer(new FixedCodeSize(width, QuietZoneModules.Two)).DrawBrush(qrCode.Matrix);
            drawingBrush.Freeze();

            Logger.Log("[PageBuilder.RenderQrCode] QRcode rendered. code={0}, width={1}", code, width);
            return drawingBrush;
        }

        /// <summary>
        /// Serves as the DataContext for template bindings through Texts, QrCodeBrushes and
        /// ImageSources. The arrays stay null when the input has no codes or URIs.
        /// </summary>
        private class BindableTemplatePrintData
        {
            public BindableTemplatePrintData(TemplatePrintData data, TemplateRenderer renderer)
            {
                this.Texts = data.Texts;

                if (data.QrCodes?.Length > 0)
                {
                    // Each QR code is drawn at width 300, in the same order as the input.
                    this.QrCodeBrushes = data.QrCodes.Select(x => renderer.RenderQrCode(x, width: 300)).ToArray();
                }

                if (data.ImageUris?.Length > 0)
                {
                    this.ImageSources = data.ImageUris.Select(x => renderer.DownloadImage(x)).ToArray();
                }

                // For ImageFromUri, the downloaded template image replaces any images taken from
                // ImageUris.
                if (data.TemplatePrintType == TemplatePrintType.ImageFromUri)
                {
                    this.ImageSources = new[] { renderer.DownloadImage(data.Template) };
                }
            }

            public Dictionary<string, string> Texts { get; }

            public Brush[] QrCodeBrushes { get; }

            public BitmapImage[] ImageSources { get; }
        }

        #endregion
    }
}
