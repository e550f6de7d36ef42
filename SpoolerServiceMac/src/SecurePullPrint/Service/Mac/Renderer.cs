/*
 * Renders and prints templates for the macOS spooler. PrintToSppQueue has two paths. For an image,
 * it downloads the URL to a temp file and hands that file to lp. For a shared template, it writes
 * a TemplatePrintConfig as JSON to a temp file and runs SetupGuide with it. Both paths delete
 * their temp file in a finally block. RenderToRaw instead returns PCL bytes for the two built-in
 * card registration templates, fetched through a lazily created TemplateManager; for the
 * registration template a placeholder is swapped for the code. Template names are compared by the
 * part before the first dot.
 */
using Ionic.Zip;
using Newtonsoft.Json;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SecurePullPrint.Service.Mac
{
    public class Renderer : IRenderer
    {
        static string CardRegistrationTemplate = "CardRegistrationTemplate";
        static string CardRegistrationDisabled = "CardRegistrationDisabled";
        /// <summary>
        /// Both built-in names are matched by substring, ignoring case, in RenderToRaw and
        /// TemplateExists.
        /// </summary>
        private static string[] BuiltInTemplates = new[] { CardRegistrationTemplate, CardRegistrationDisabled };

        private readonly Lazy<string> branding;
        private readonly Lazy<TemplateManager> templateManager;

        public Renderer()
        {
            // Both values are lazy, so the brand and the TemplateManager are only built on first
            // use. The TemplateManager constructor loads any saved zip package and writes the
            // variant setting.
            this.branding = new Lazy<string>(() => BrandingHelper.ProductBrand);
            this.templateManager = new Lazy<TemplateManager>(() => new TemplateManager(Path.Combine(KeyValueStorage.ApplicationDataPath, "SpoolerService", "PrintTemplates")));
        }
        public string Branding => this.branding.Value;
        public string SharedTemplateVersion => this.templateManager.Value.SharedTemplateVersion;

        public void PrintToSppQueue(string sppQueueName, TemplatePrintData data, string documentName)
        {
            Logger.Log("[Renderer.PrintToSppQueue] Printing to SPP Queue " + sppQueueName + "...");
            // Template types other than Image and Shared fall through both branches, and nothing
            // is printed.
            if (data.TemplatePrintType == TemplatePrintType.Image)
            {
                string localFilePath = null;
                try
                {
                    // If the download throws, DownloadImage removes its own temp file before
                    // rethrowing.
                    localFilePath = this.DownloadImage(data.Template);
                    // A false result becomes an InvalidOperationException; the finally block below
                    // still removes the downloaded file.
                    if (!SendFileToPrinter(localFilePath, sppQueueName, documentName))
                        throw new InvalidOperationException("Sending image to SPP Queue '" + sppQueueName + "' failed.");
                    Logger.Log("[Renderer.PrintToSppQueue] Image downloaded and sent to printer.");
                }
                finally
                {
                    if (!string.IsNullOrEmpty(localFilePath))
                        DeleteFileNoThrow(localFilePath);
                }
            }
            else if (data.TemplatePrintType == TemplatePrintType.Shared)
            {
                // This is a substring test on the full template string, so a value like
                // 'X-CardRegistrationTemplate.pcl' is accepted.
                if (!(data.Template.Contains(CardRegistrationTemplate) || data.Template.Contains(CardRegistrationDisabled)))
                    throw new InvalidOperationException("Shared template '" + data.Template + "' not found.");

                string json = null;
                // CardRegistrationTemplate takes precedence when both names appear in the string.
                string localTemplatePath = data.Template.Contains(CardRegistrationTemplate) ? CardRegistrationTemplate : CardRegistrationDisabled + ".html";
                json = JsonConvert.SerializeObject(new TemplatePrintConfig
                {
                    Template = localTemplatePath,
                    Printer = sppQueueName,
                    JobName = documentName,
                    Texts = data.Texts,
                    PaperSize = "Letter"
                });

                string path = Path.GetTempFileName(); ;
                // Double quotes in the temp path are doubled before the path is wrapped in quotes
                // for -templatePrint.
                string pathEscaped = path.Replace("\"", "\"\"");
                string args = $"-templatePrint:\"{pathEscaped}\"";
                string setupGuidePath = Path.Combine(KeyValueStorage.BaseInstallPath, "GarnoDor", "SetupGuide.app", "Contents", "MacOS", "SetupGuide");
                try
                {
                    // The JSON is written before SetupGuide runs, and the finally block removes it
                    // whether or not the command throws.
                    File.WriteAllText(path, json);
                    MacHelper.ExecuteCmdResult execResult = MacHelper.ExecuteCmd(setupGuidePath, args);
                    Logger.Log("[Renderer.PrintToSppQueue] Renderer ouput: " + execResult.StdOut);
                    Logger.Log("[Renderer.PrintToSppQueue] Template printed to printer.");
                }
                finally
                {
                    DeleteFileNoThrow(path);
                }
            }
        }

        public byte[] RenderToRaw(TemplatePrintData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // Only Shared templates have a raw form. Other types, unknown names, the
            // PclTemplatePrintDisabled setting and any exception all give null.
            if (data.TemplatePrintType != TemplatePrintType.Shared)
            {
                Logger.Log("[Renderer.RenderToRaw] TemplatePrintType is not Shared.");
                return null;
            }
            string templateName = GetTemplateName(data.Template);
            // A built-in passes when it contains the requested name, ignoring case. So
            // 'cardregistration.pcl', with the name 'cardregistration', passes this check.
            if (BuiltInTemplates.Where(x => x.IndexOf(templateName, StringComparison.OrdinalIgnoreCase) != -1).Count() <= 0)
            {
                Logger.Log("[Renderer.RenderToRaw] template: " + templateName + " is not found in built in templates : " + data.Template);
                return null;
            }

            try
            {
                // Only the case-insensitive string 'true' disables PCL rendering; a missing value
                // (null) leaves it on.
                if (string.Compare(KeyValueStorage.Instance.ReadString("PclTemplatePrintDisabled", null), "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Logger.Log("[Renderer.RenderToRaw] PclTemplatePrint is disabled.");
                    return null;
                }
                // convert formatted template variables to byte array
                if (templateName?.IndexOf(CardRegistrationTemplate, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // The key is '<brand>-CardRegistrationTemplate.pcl'. TemplateManager tries a
                    // variant-prefixed override, then the plain override, then embedded resources.
                    byte[] byteTemplate = this.templateManager.Value.TryGetTemplateData(this.Branding + "-" + CardRegistrationTemplate + ".pcl");
                    // A missing RegistrationCode entry throws KeyNotFoundException, which the
                    // catch below turns into null.
                    string registrationCode = data.Texts["RegistrationCode"];
                    var code = Encoding.UTF8.GetBytes("REGO-CODE");
                    // The template must hold the UTF-8 placeholder exactly once, or
                    // ReplaceExactOnce throws and the result is null. A null template also ends in
                    // the catch.
                    return ReplaceExactOnce(byteTemplate, code, Encoding.UTF8.GetBytes(registrationCode));
                }
                else if (templateName?.IndexOf(CardRegistrationDisabled, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return this.templateManager.Value.TryGetTemplateData(this.Branding + "-" + CardRegistrationDisabled + ".pcl");
                }
                else 
                {
                    // This branch is reached by a name that passed the built-in check without
                    // containing either full name, such as 'cardregistration'.
                    Logger.Log("[Renderer.RenderToRaw] template: " + templateName + " is not found : " + data.Template);
                    return null;
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "[Renderer.RenderToRaw]");
                return null;
            }
        }

        public bool TemplateExists(string template)
        {
            // Built-ins are checked by the name before the first dot. Anything else goes to
            // TemplateManager with the full string, which matches override keys or the endings of
            // embedded resource names.
            var templateName = GetTemplateName(template);
            if (BuiltInTemplates.Where(x => x.IndexOf(templateName, StringComparison.OrdinalIgnoreCase) != -1).Count() > 0)
            {
                return true;
            }

            return this.templateManager.Value.TemplateExists(template);
        }

        public string GetTemplateName(string template)
        {
            // 'Card.v2.pcl' gives 'Card', a string without dots comes back whole, and a null
            // template gives an empty string.
            return template?.Split('.')[0] ?? "";
        }

        public void UpdateTemplateOverrides(string zipFileToCopy)
        {
            this.templateManager.Value.UpdateTemplateOverrides(zipFileToCopy);
        }

        private string DownloadImage(string url)
        {
            // GetTempFileName creates an empty file, which DownloadFile then overwrites.
            string localFilePath = Path.GetTempFileName();

            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, localFilePath);
                }
            }
            catch
            {
                DeleteFileNoThrow(localFilePath);
                throw;
            }

            return localFilePath;
        }

        static bool SendFileToPrinter(string spoolFile, string printerName, string jobName)
        {
            try
            {
                // Builds the lp arguments for destination, title and file, escaping double quotes
                // with a backslash inside each quoted value.
                string cmdargs = string.Format("-d \"{0}\" -t \"{1}\" \"{2}\"",
                    printerName.Replace("\"", "\\\""),
                    jobName.Replace("\"", "\\\""),
                    spoolFile.Replace("\"", "\\\"")
                );

                Logger.Log("[Renderer.SendFileToPrinter] lp " + cmdargs);
                MacHelper.ExecuteCmd("/usr/bin/lp", cmdargs);
                // True means only that ExecuteCmd returned without throwing; its result is not
                // inspected.
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[Renderer.SendFileToPrinter] Exception:" + e.Message);
                return false;
            }
        }

        static private void DeleteFileNoThrow(string filename)
        {
            try
            {
                // Failures are logged at verbose level only, so temp file cleanup in a finally
                // block never replaces the exception already in flight.
                File.Delete(filename);
            }
            catch(Exception)
            {
                Logger.LogVerbose("[Renderer.DeleteFileNoThrow] cannot remove " + filename + ".");
            }
        }

        /// <summary>
        /// Copies data into a new array with pattern replaced by replacement, and requires exactly
        /// one occurrence.
        /// </summary>
        static byte[] ReplaceExactOnce(byte[] data, byte[] pattern, byte[] replacement)
        {
            List<byte> newContent = new List<byte>(data.Length);
            int foundCount = 0;
            // This is the last offset where the whole pattern still fits. It is negative when the
            // pattern is longer than the data, so no match is ever tried.
            int searchMax = data.Length - pattern.Length;
            Predicate<int> foundMatchAtOffset = offset =>
            {
                for (int i = 0; i < pattern.Length; i++)
                {
                    if (data[offset + i] != pattern[i])
                        return false;
                }
                return true;
            };

            // Trace: data 'ABREGO-CODEZ' is 12 bytes and the pattern is 9, so searchMax is 3.
            // Offsets 0 and 1 copy A and B, offset 2 matches and jumps to 11, then Z is copied.
            // Matches cannot overlap because offset skips past the pattern.
            for (int offset = 0; offset < data.Length;)
            {
                if (offset <= searchMax && foundMatchAtOffset(offset))
                {
                    foundCount++;
                    newContent.AddRange(replacement);
                    offset += pattern.Length;
                }
                else
                {
                    newContent.Add(data[offset++]);
                }
            }

            // Counting runs over the whole input, so a second occurrence is rejected even though
            // both were already replaced in newContent.
            if (foundCount == 0)
                throw new InvalidDataException("No matche found in ReplaceExactOnce.");
            if (foundCount >= 2)
                throw new InvalidDataException("Too many matches found in ReplaceExactOnce.");

            return newContent.ToArray();
        }
    }
}
