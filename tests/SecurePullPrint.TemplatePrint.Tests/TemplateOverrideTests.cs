/*
 * Checks how TemplateRenderer loads template overrides from a PrintTemplates.zip: version and
 * variant from the zip's text files, names prefixed by the brand, fallback to embedded templates,
 * and replacement by later zips. Each test gets its own temp folder, removed in Dispose, and Zip
 * builds throwaway archives from entry name and text pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SecurePullPrint.TemplatePrint;
using Xunit;

namespace SecurePullPrint.TemplatePrint.Tests
{
    public class TemplateOverrideTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "spp-templates-" + Guid.NewGuid().ToString("N"));

        public TemplateOverrideTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(this.folder, true); } catch { }
        }

        /// <summary>
        /// Writes each text as a UTF-8 entry of a new zip in the temp folder and returns its path;
        /// the name only prefixes the file name.
        /// </summary>
        private string Zip(string name, params (string entry, string text)[] entries)
        {
            var path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var (entry, text) in entries)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    {
                        writer.Write(text);
                    }
                }
            }
            return path;
        }

        [Fact]
        public void OverrideZip_WithManifest_ReplacesTemplatesVersionAndVariant()
        {
            // Copied in before the renderer is built, so the constructor loads it; the manifest
            // has a comment line and spaces around '=', and the variant has spaces and a newline,
            // which must come out as "2.1" and "B".
            File.Copy(Zip("first", ("Manifest.txt", "# templates\nversion = 2.1\n"), ("TemplateVariant.txt", " B \n"), ("xaml/Acme-Welcome.xaml", "<Grid/>"), ("readme.txt", "x")),
                Path.Combine(this.folder, "PrintTemplates.zip"));

            var renderer = new TemplateRenderer(this.folder, "Acme");
            var variants = new List<string>();
            // Attached after construction, so the initial variant B is not reported; only the
            // later change to C is.
            renderer.OnTemplateVariantChanged = variants.Add;

            Assert.Equal("2.1", renderer.SharedTemplateVersion);
            Assert.Equal("B", renderer.TemplateVariant);
            Assert.True(renderer.TemplateExists("Welcome.xaml"));            // override, branded name
            Assert.True(renderer.TemplateExists("CardRegistrationTemplate.xaml")); // embedded shared template
            Assert.False(renderer.TemplateExists("Unknown.xaml"));

            // A zip without a manifest version is copied but not taken.
            renderer.UpdateTemplateOverrides(Zip("bad", ("Other.xaml", "<Grid/>")));
            Assert.Equal("2.1", renderer.SharedTemplateVersion);
            Assert.False(renderer.TemplateExists("Other.xaml"));

            // A valid zip replaces the whole override set: Welcome.xaml from the first zip is
            // gone, not merged in.
            renderer.UpdateTemplateOverrides(Zip("second", ("Manifest.txt", "version=3"), ("TemplateVariant.txt", "C"), ("Other.xaml", "<Grid/>")));
            Assert.Equal("3", renderer.SharedTemplateVersion);
            Assert.True(renderer.TemplateExists("Other.xaml"));
            Assert.False(renderer.TemplateExists("Welcome.xaml"));
            Assert.Equal(new[] { "C" }, variants);
        }

        [Fact]
        public void NoOverrideFolder_LeavesTheEmbeddedTemplates()
        {
            // With no override folder, updates are ignored and do not throw, even for a zip path
            // that does not exist.
            var renderer = new TemplateRenderer(null, "Acme");
            Assert.Null(renderer.SharedTemplateVersion);
            Assert.True(renderer.TemplateExists("CardRegistrationDisabled.xaml"));
            renderer.UpdateTemplateOverrides("does-not-matter.zip");
            Assert.Null(renderer.SharedTemplateVersion);
        }
    }
}
