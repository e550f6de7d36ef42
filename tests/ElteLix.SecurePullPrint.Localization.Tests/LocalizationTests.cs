/*
 * Tests LocalizationManager lookups: culture fallback from exact to neutral to invariant, and
 * filling {{name}} placeholders. It also checks that a saved override set is merged over the
 * embedded set on Reload, and that concurrent reloads never show readers a set without the
 * override. The last test checks that SR reads the string file of a culture before the invariant
 * one. The override tests point the app data folder locator at a fresh temp folder. In finally
 * they delete the override and reload the shared Default manager, so later tests see only the
 * embedded set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Localization;
using Xunit;

namespace ElteLix.SecurePullPrint.Localization.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void FormatMessage_FallsBackFromExactToNeutralToInvariantCulture_AndFillsPlaceholders()
        {
            // Maps is keyed by message, then by culture name, and the empty culture name is the
            // invariant text.
            var manager = new LocalizationManager(@"{ ""Maps"": { ""Hello"": { """": ""Hi {{user}} ({{printer}})"", ""fr"": ""Salut {{user}}"", ""fr-CA"": ""Allo {{user}}"" } } }");
            var user = new Dictionary<string, string> { { "user", "Ann" } };

            // fr-CA matches exactly.
            Assert.Equal("Allo Ann", manager.FormatMessage("Hello", "fr-CA", user));
            // fr-FR has no entry of its own, so the lookup falls back to neutral fr.
            Assert.Equal("Salut Ann", manager.FormatMessage("Hello", "fr-FR", user));
            // Neither de-DE nor de exists, so the invariant text is used. Placeholders without a
            // parameter, like printer, stay literal.
            Assert.Equal("Hi Ann ({{printer}})", manager.FormatMessage("Hello", "de-DE", user));
            // A null value is filled in as empty text, which leaves two spaces.
            Assert.Equal("Hi  ({{printer}})", manager.FormatMessage("Hello", "de", new Dictionary<string, string> { { "user", null } }));
            // A null dictionary leaves every placeholder as it is.
            Assert.Equal("Hi {{user}} ({{printer}})", manager.FormatMessage("Hello", "de", null));
            // An unknown key returns the key itself.
            Assert.Equal("Missing", manager.FormatMessage("Missing", "fr", user));
        }

        [Fact]
        public void SavedOverride_IsMergedOverTheEmbeddedSetOnReload()
        {
            var folder = Path.Combine(Path.GetTempPath(), "spp-l10n-" + Guid.NewGuid().ToString("N"));
            // Redirects where the override file is read and written, so the test does not touch
            // the real one.
            CoreConfiguration.InjectGarnoDorAppDataFolderLocator(() => folder);
            try
            {
                var manager = LocalizationManager.Default;
                // Reloading first drops any override state from earlier tests. The new folder has
                // no override file yet.
                manager.Reload();
                var parameters = new Dictionary<string, string> { { "jobName", "Report" } };
                Assert.Equal("Your print job Report could not be uploaded.", manager.FormatMessage(GarnoDorErrors.JobUploadFailed.Key, "en", parameters));

                manager.SaveResource(new LocalizationResourceSet
                {
                    LastModified = new DateTimeOffset(2030, 1, 2, 0, 0, 0, TimeSpan.Zero),
                    Maps = new Dictionary<string, Dictionary<string, string>>
                    {
                        { GarnoDorErrors.JobUploadFailed.Key, new Dictionary<string, string> { { "de", "{{jobName}} nicht hochgeladen" } } },
                    },
                });
                // The override path is the redirected folder, then SpoolerService, Localization
                // and ResourceSet.json.
                Assert.Equal(Path.Combine(folder, "SpoolerService", "Localization", "ResourceSet.json"), manager.ResourceOverridePath);
                Assert.True(File.Exists(manager.ResourceOverridePath));

                manager.Reload();
                // LastModified after the reload comes from the override set.
                Assert.Equal(new DateTimeOffset(2030, 1, 2, 0, 0, 0, TimeSpan.Zero), manager.LastModified);
                // de-AT has no entry, so it falls back to the override's de text.
                Assert.Equal("Report nicht hochgeladen", manager.FormatMessage(GarnoDorErrors.JobUploadFailed.Key, "de-AT", parameters));
                // Cultures the override lacks keep the embedded text.
                Assert.Equal("Your print job Report could not be uploaded.", manager.FormatMessage(GarnoDorErrors.JobUploadFailed.Key, "en", parameters));

                var error = LocalizedMessages.Error("E42", parameters, GarnoDorErrors.JobUploadFailed, GarnoDorErrors.JobUploadFailed_Admin, "dev");
                Assert.Equal("GarnoDorErrors", error.Context);
                // The parameters have no user, so that placeholder stays literal in the admin
                // text.
                Assert.StartsWith("The job Report of {{user}} could not be uploaded", error.AdminMessage);
            }
            finally
            {
                File.Delete(LocalizationManager.Default.ResourceOverridePath);
                LocalizationManager.Default.Reload();
                // A failure to remove the temp folder is ignored so it does not hide the test
                // result.
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        [Fact]
        public void Reload_NeverShowsReadersTheSetWithoutTheOverride()
        {
            var folder = Path.Combine(Path.GetTempPath(), "spp-l10n-" + Guid.NewGuid().ToString("N"));
            CoreConfiguration.InjectGarnoDorAppDataFolderLocator(() => folder);
            try
            {
                var manager = LocalizationManager.Default;
                manager.SaveResource(new LocalizationResourceSet
                {
                    Maps = new Dictionary<string, Dictionary<string, string>>
                    {
                        { GarnoDorErrors.JobUploadFailed.Key, new Dictionary<string, string> { { "de", "nicht hochgeladen" } } },
                    },
                });
                manager.Reload();

                // 50 reloads on another thread race against the lookups in the loop below.
                var reloads = new Thread(() => { for (var i = 0; i < 50; i++) manager.Reload(); });
                reloads.Start();
                var seen = new HashSet<string>();
                while (reloads.IsAlive)
                {
                    seen.Add(manager.FormatMessage(GarnoDorErrors.JobUploadFailed.Key, "de", null));
                }

                // Every lookup during the reloads returned the override's text and never the
                // embedded text or the key, so each reload swaps in a complete merged set.
                Assert.Equal(new[] { "nicht hochgeladen" }, seen);
            }
            finally
            {
                File.Delete(LocalizationManager.Default.ResourceOverridePath);
                LocalizationManager.Default.Reload();
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        [Fact]
        public void SR_ReadsTheCulturesStringFile_ThenTheInvariantOne()
        {
            // SR.Culture is static, so the previous value is restored in finally for other tests.
            var before = SR.Culture;
            try
            {
                SR.Culture = new CultureInfo("de-DE");
                Assert.Equal("Sicherer Druckdienst", SR.GetString("SecurePrintService"));
                // The German file lacks this key, so the invariant English text is used.
                Assert.Equal("Your print job could not be uploaded.", SR.GetString("JobUploadFailed"));

                SR.Culture = new CultureInfo("fr-FR");
                // For fr-FR the invariant text is returned.
                Assert.Equal("Secure Print Service", SR.GetString("SecurePrintService"));
                // With true, a missing key returns the key itself; without it, GetString throws
                // KeyNotFoundException.
                Assert.Equal("Nope", SR.GetString("Nope", true));
                Assert.Throws<KeyNotFoundException>(() => SR.GetString("Nope"));
            }
            finally
            {
                SR.Culture = before;
            }
        }
    }
}
