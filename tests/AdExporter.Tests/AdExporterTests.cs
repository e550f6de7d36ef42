/*
 * Runs the exporter executable under Mono as a child process against the slapd fixture and checks
 * the CSV it leaves in the output folder. WriteSettings puts the settings XML beside the
 * executable. Run then deletes old exports, starts the process and requires exit code 0. It
 * returns the non-empty lines of the single CSV, or null when none was written. Each test writes
 * its settings before calling Run, since the settings file and the CSV are shared state in one
 * folder. The assembly attribute turns off parallel runs, so tests cannot overwrite each other's
 * files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElteLix.PrintAgent.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdExporter.Tests
{
    /// <summary>
    /// `mono AdExporter.exe` beside an ActiveDirectorySettings.xml, against slapd on 127.0.0.1.
    /// </summary>
    public class AdExporterTests : IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// The exporter is started in this folder, reads its settings from here and writes its CSV
        /// here, so every test in the class uses the same files.
        /// </summary>
        private static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly SlapdFixture slapd;

        public AdExporterTests(SlapdFixture slapd)
        {
            this.slapd = slapd;
        }

        /// <summary>
        /// Each path becomes one Path element in SearchPaths, in the order given. The filter
        /// selects inetOrgPerson entries. Three fields are mapped: mail, cn, and the part of mail
        /// before the first @ as Alias. The first test passes zero for both limits and expects all
        /// three users.
        /// </summary>
        private void WriteSettings(int maxEntries, int maxPerDirectory, params string[] paths)
        {
            File.WriteAllText(Path.Combine(ExeDir, "ActiveDirectorySettings.xml"), string.Format(
@"<?xml version=""1.0"" encoding=""utf-8""?>
<ActiveDirectorySettings Version=""1.0"" xmlns=""http://www.vendor.example/Beacon"">
  <ExportSettings><MaxEntriesToExport>{0}</MaxEntriesToExport><MaxEntriesPerDirectory>{1}</MaxEntriesPerDirectory></ExportSettings>
  <LdapConfiguration>
    <ListUsersFilter>(objectClass=inetOrgPerson)</ListUsersFilter>
    <SearchPaths>{2}</SearchPaths>
  </LdapConfiguration>
  <Fields>
    <Field Name=""Email""><Mapping Property=""mail"" /></Field>
    <Field Name=""FullName""><Mapping Property=""cn"" /></Field>
    <Field Name=""Alias""><Mapping Property=""mail""><ExtractSubString Regex=""^[^@]+"" /></Mapping></Field>
  </Fields>
</ActiveDirectorySettings>", maxEntries, maxPerDirectory, string.Concat(paths.Select(p => "<Path>" + p + "</Path>"))));
        }

        /// <summary>Runs the exporter; returns its console output and the lines of the one CSV it wrote (null if none).</summary>
        private static string[] Run(string args, out string output)
        {
            // Old exports are deleted first, so the CSV found afterwards can only come from this
            // run and the at-most-one check below is meaningful.
            foreach (var old in Directory.GetFiles(ExeDir, "HrExport_*.csv"))
            {
                File.Delete(old);
            }
            // args follows the executable name as one string; an empty string starts a plain
            // export.
            var start = new ProcessStartInfo("mono", "AdExporter.exe " + args)
            {
                WorkingDirectory = ExeDir, UseShellExecute = false, RedirectStandardOutput = true
            };
            using (var p = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so the child cannot block on
                // a full pipe while the test waits for it to exit.
                output = p.StandardOutput.ReadToEnd();
                // A run longer than 60 seconds, or a non-zero exit code, fails the test; /Help and
                // an unknown switch are expected to exit with 0 as well.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            var files = Directory.GetFiles(ExeDir, "HrExport_*.csv");
            Assert.True(files.Length <= 1);
            // Blank lines are dropped, so the count is the header plus the data rows, e.g. a
            // header and three users give 4.
            return files.Length == 0 ? null : File.ReadAllLines(files[0]).Where(l => l.Length > 0).ToArray();
        }

        [Fact]
        public void ExportWritesEveryUserOfTheSearchPathsToHrExportCsv()
        {
            // The search starts at ou=Users, which also holds the nested Sales OU, so all three
            // users of the fixture are expected after the header.
            WriteSettings(0, 0, slapd.LdapPath("ou=Users," + SlapdFixture.Suffix));
            string output;
            string[] lines = Run("", out output);

            Assert.NotNull(lines);
            Assert.Equal("EmployeeId,Email,FullName,Alias", lines[0]);
            Assert.Equal(4, lines.Length);
            // The Alias column is the mail value cut by the regex at the @, written quoted as the
            // last field.
            Assert.Contains(lines, l => l.Contains("ann.lee@corp.example") && l.Contains("Ann Lee") && l.EndsWith(",\"ann.lee\""));
            Assert.Contains(lines, l => l.Contains("bob.stone@corp.example"));
            Assert.Contains(lines, l => l.Contains("carl.dunn@corp.example"));
        }

        [Fact]
        public void ExportKeepsTheLimitsAndSkipsAnUnreachablePath()
        {
            string output;
            // One entry per directory: the unreachable path is skipped, Sales and Users give one each.
            WriteSettings(0, 1, "LDAP://127.0.0.1:1/dc=none", slapd.LdapPath("ou=Sales,ou=Users," + SlapdFixture.Suffix), slapd.LdapPath("ou=Users," + SlapdFixture.Suffix));
            // Run's exit-code check also shows that the failing path does not stop the export or
            // fail the process.
            Assert.Equal(1 + 2, Run("", out output).Length);

            // Two entries in all: the second path is not searched.
            WriteSettings(2, 0, slapd.LdapPath("ou=Users," + SlapdFixture.Suffix), slapd.LdapPath("ou=Sales,ou=Users," + SlapdFixture.Suffix));
            Assert.Equal(1 + 2, Run("", out output).Length);
        }

        [Fact]
        public void HelpPrintsUsageAndExportsNothing()
        {
            WriteSettings(0, 0, slapd.LdapPath());
            string output;
            // Usage output writes no CSV, so Run returns null; an unknown switch is expected to
            // behave the same way.
            Assert.Null(Run("/Help", out output));
            Assert.Contains("/UploadOnly", output);
            Assert.Null(Run("/bogus", out output));
        }

        [Fact]
        public void UploadWithoutAnInstalledAgentStillExports()
        {
            WriteSettings(0, 0, slapd.LdapPath("ou=Sales,ou=Users," + SlapdFixture.Suffix));
            string output;
            // The Sales OU holds two users, so the header and two rows show that the export ran
            // even though the upload was refused with the console message checked below.
            Assert.Equal(1 + 2, Run("/Upload", out output).Length);
            Assert.Contains("Cannot upload as a Print Agent installation was not detected", output);
        }
    }
}
