using Ionic.Zip;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SecurePullPrint.Service.Mac
{
    /// <summary>
    /// Holds template overrides loaded from a zip package and falls back to resources embedded in
    /// this assembly. Lookups ignore case.
    /// </summary>
    sealed class TemplateManager
    {
        static string zipFileName = "PrintTemplates.zip";
        private Dictionary<string, byte[]> templateOverrides = new Dictionary<string, byte[]>(StringComparer.InvariantCultureIgnoreCase);
        private readonly string[] embeddedResourceNames;
        private string templateVariant;

        static TemplateManager() 
        { 
            // Registers code-page encodings with the runtime, which .NET 5 does not provide by
            // default. Done once per type. .NET Framework and Mono carry them already.
#if NETCOREAPP
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
        }

        public TemplateManager(string templateOverrideFolder)
        {
            if (string.IsNullOrEmpty(templateOverrideFolder))
            {
                throw new ArgumentNullException(nameof(templateOverrideFolder));
            }

            this.TemplateOverrideFolder = templateOverrideFolder;
            embeddedResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            // A package saved by an earlier update is reloaded at startup, so overrides survive a
            // restart.
            if (File.Exists(Path.Combine(this.TemplateOverrideFolder, zipFileName)))
            {
                LoadTemplateOverrides(Path.Combine(this.TemplateOverrideFolder, zipFileName));
            }

            // Runs even without a package, so the stored variant is written as empty when none is
            // loaded.
            WriteTemplateVariantNoThrow();
        }

        public string TemplateOverrideFolder { get; private set; }

        public string SharedTemplateVersion { get; private set; }

        public bool TemplateExists(string template)
        {
            if (templateOverrides?.ContainsKey(template) ?? false)
            {
                return true;
            }

            return GetFullResourceName(template) != null;
        }

        /// <summary>
        /// Loads the package into memory first, then keeps a copy for later restarts. Failures are
        /// logged, not thrown, and a bad zip can still be copied because loading swallows its own
        /// errors.
        /// </summary>
        public void UpdateTemplateOverrides(string zipFileToCopy)
        {
            try
            {
                LoadTemplateOverrides(zipFileToCopy);

                if (!Directory.Exists(this.TemplateOverrideFolder))
                {
                    Directory.CreateDirectory(this.TemplateOverrideFolder);
                }

                File.Copy(zipFileToCopy, Path.Combine(this.TemplateOverrideFolder, zipFileName), true);

                Logger.Log("[TemplateManager.UpdateTemplateOverrides] Version " + this.SharedTemplateVersion + " saved to local.");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[TemplateManager.UpdateTemplateOverrides]");
            }
        }

        public byte[] TryGetTemplateData(string template)
        {
            byte[] byteTemplate = null;
            // Lookup order: variant-prefixed override, plain override, variant-prefixed resource,
            // then plain resource. With no variant the prefixed name begins with "-".
            string templateWithVariant = this.templateVariant + "-" + template;
            if (templateOverrides?.TryGetValue(templateWithVariant, out byteTemplate) == false)
            {
                templateOverrides?.TryGetValue(template, out byteTemplate);
            }

            if (byteTemplate == null)
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = GetFullResourceName(templateWithVariant) ?? GetFullResourceName(template);
                if (resourceName != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            // No missing-stream check here, because the name came from the
                            // assembly's own manifest list.
                            stream.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }

            return byteTemplate;
        }

        private string GetFullResourceName(string template)
        {
            // The leading dot keeps a resource ending in, say, "XCard.pcl" from matching
            // "Card.pcl".
            template = "." + template;
            return this.embeddedResourceNames.Where(x => x.EndsWith(template, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        private void LoadTemplateOverrides(string zipFile, bool throwOnError = false)
        {
            try
            {
                using (ZipFile zipFileContent = ZipFile.Read(zipFile))
                {
                    string newVersion = null;
                    string newTemplateVariant = null;
                    var newOverrides = new Dictionary<string, byte[]>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (ZipEntry zipEntry in zipFileContent.Entries)
                    {
                        if (string.Compare(zipEntry.FileName, "Manifest.txt", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            this.ZipEntryReadTextAsDictionary(zipEntry).TryGetValue("version", out newVersion);
                        }

                        if (string.Compare(zipEntry.FileName, "TemplateVariant.txt", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            using (StreamReader sr = new StreamReader(zipEntry.OpenReader()))
                            {
                                newTemplateVariant = sr.ReadLine()?.Trim();
                            }
                            // The variant file is not treated as a template. Manifest.txt falls
                            // through and is logged as omitted.
                            continue;
                        }

                        if (zipEntry.FileName.EndsWith(".pcl", StringComparison.OrdinalIgnoreCase))
                        {
                            // Keyed by file name alone, with folders dropped. When names collide,
                            // the last entry read wins.
                            string fileName = zipEntry.FileName.Split('/').Last();
                            newOverrides[fileName] = ReadZipEntry(zipEntry);
                        }
                        else
                        {
                            Logger.Log("[TemplateManager.LoadTemplateOverrides] Omitting " + zipEntry.FileName + ".");
                        }
                    }

                    // A package without a version in Manifest.txt is ignored as a whole. Version,
                    // variant and overrides are only replaced together.
                    if (!string.IsNullOrEmpty(newVersion))
                    {
                        this.SharedTemplateVersion = newVersion;
                        this.templateVariant = newTemplateVariant;
                        this.templateOverrides = newOverrides;

                        WriteTemplateVariantNoThrow();
                        Logger.Log($"[TemplateRenderer.LoadTemplateOverrides] Version '{newVersion}' Loaded, templates Count={newOverrides.Count}, Variant={newTemplateVariant}.");
                    }
                }

                Logger.Log("[TemplateManager.LoadTemplateOverrides] Version " + this.SharedTemplateVersion + " loaded in memory.");
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw;
                Logger.LogError(ex, "[TemplateManager.LoadTemplateOverrides]");
            }
        }

        private void WriteTemplateVariantNoThrow()
        {
            try
            {
                ServiceConfigurationHelper.WriteTemplateVariant(this.templateVariant ?? "");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[TemplateManager.WriteTemplateVariantNoThrow] Failed to WriteTemplateVariant - {ex.Message}");
            }
        }

        private static byte[] ReadZipEntry(ZipEntry zipEntry)
        {
            using (var fileStream = new MemoryStream())
            {
                zipEntry.Extract(fileStream);
                return fileStream.ToArray();
            }
        }

        private IDictionary<string, string> ZipEntryReadTextAsDictionary(ZipEntry zipEntry)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            using (StreamReader streamReader = new StreamReader(zipEntry.OpenReader()))
            {
                string line = streamReader.ReadLine();
                while (line != null)
                {
                    var splitted = line.Split('=');
                    var key = splitted[0].Trim();
                    // A line with more than one '=' gets a null value. Blank keys and a bare "#"
                    // key are skipped, and a later duplicate key overwrites an earlier one.
                    var value = splitted.Length == 2 ? splitted[1].Trim() : null;

                    if (!string.IsNullOrEmpty(key) && key != "#")
                    {
                        dictionary[key] = value;
                    }
                    line = streamReader.ReadLine();
                }
            }
            return dictionary;
        }
    }
}
