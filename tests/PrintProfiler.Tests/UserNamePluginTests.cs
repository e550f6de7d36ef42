/*
 * Tests the loading of job user-name plug-ins from the Plugins\Profiler folder beside the program.
 * This test assembly defines two IJobUserNamePlugin classes and is copied into that folder.
 * PrintJobProcessor's private ProcessJobUserName is then run on a spool file with and without a
 * PJL user name, and the job's owner is checked after each run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using ElteLix.Library;
using ElteLix.Shared.PrintTracker.Library;
using Xunit;

namespace ElteLix.PrintAgent.PrintTracker.Tests
{
    /// <summary> A plug-in that finds nothing: its blank answer must not replace the owner. </summary>
    public class BlankUserNamePlugin : IJobUserNamePlugin
    {
        /// <summary>
        /// Returns only whitespace, whatever the spool file holds.
        /// </summary>
        public string GetUserName(Stream spoolfile) { return "  "; }
    }

    /// <summary> A plug-in that reads the PJL user name the job carries. </summary>
    public class PjlUserNamePlugin : IJobUserNamePlugin
    {
        public string GetUserName(Stream spoolfile)
        {
            // Reads only the first line; on an empty file ReadLine gives null, which becomes an
            // empty string and then leads to a null answer.
            var header = new StreamReader(spoolfile).ReadLine() ?? string.Empty;
            const string marker = "@PJL SET USERNAME=\"";
            // With the input "@PJL SET USERNAME=\"bob\"" the marker is removed and the trailing
            // quote trimmed, leaving bob; any other first line gives null.
            return header.StartsWith(marker) ? header.Substring(marker.Length).TrimEnd('"') : null;
        }
    }

    public class UserNamePluginTests
    {
        [Fact]
        public void PluginFromThePluginsFolderReplacesTheJobOwner()
        {
            var programFolder = Path.GetDirectoryName(typeof(PrintJobProcessor).Assembly.Location);
            var pluginFolder = Path.Combine(programFolder, "Plugins\\Profiler");
            var spoolFolder = TestSupport.NewFolder();
            Directory.CreateDirectory(pluginFolder);
            try
            {
                // The copy is made before the processor is constructed, and it holds both plug-in
                // classes above.
                File.Copy(typeof(PjlUserNamePlugin).Assembly.Location, Path.Combine(pluginFolder, "UserNamePlugins.dll"), true);
                var processor = new PrintJobProcessor(spoolFolder, null);

                var spoolFile = Path.Combine(spoolFolder, "00042.spl");
                var job = TestSupport.Job(@"\\print01\Laser 5", new NativeMethods.JOB_INFO_2 { JobId = 42, pUserName = "SYSTEM" }, null);
                var processUserName = typeof(PrintJobProcessor).GetMethod("ProcessJobUserName", BindingFlags.NonPublic | BindingFlags.Instance);

                File.WriteAllText(spoolFile, "\u001b%-12345X@PJL JOB\r\n");
                // The first line has no USERNAME marker, so neither plug-in gives a usable name
                // and the owner stays SYSTEM.
                processUserName.Invoke(processor, new object[] { job, spoolFile });
                Assert.Equal("SYSTEM", job.UserName);

                // ASCII encoding keeps a byte-order mark off the front of the file, so the first
                // line starts exactly with the marker.
                File.WriteAllText(spoolFile, "@PJL SET USERNAME=\"bob\"\r\n%!PS\r\n", Encoding.ASCII);
                processUserName.Invoke(processor, new object[] { job, spoolFile });
                Assert.Equal("bob", job.UserName);
            }
            finally
            {
                Directory.Delete(pluginFolder, true);
                Directory.Delete(spoolFolder, true);
            }
        }
    }
}
