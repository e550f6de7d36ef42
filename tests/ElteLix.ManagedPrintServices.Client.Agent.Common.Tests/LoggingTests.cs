/*
 * Checks that default logging writes LoggingTest.log under the Diagnostics folder of the test data
 * path. After a rotation, the earlier content sits in a single archive file that both
 * GetArchivedFiles and GetLatestFiles return, and later messages go only to the current file. The
 * constructor receives the shared TestEnvironment from the "agent" collection fixture.
 */
using System.IO;
using System.Linq;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    [Collection("agent")]
    public class LoggingTests
    {
        private readonly TestEnvironment environment;

        public LoggingTests(TestEnvironment environment)
        {
            this.environment = environment;
        }

        [Fact]
        public void DefaultLoggingWritesAFileThatTheLogTransferCanRotateAndFind()
        {
            Logger.InitializeDefaultLogging("LoggingTest");
            Logger.Log("first {0}", 1);
            // Single requires exactly one FileLogger among the registered loggers.
            var fileLogger = Logger.GetLoggers().OfType<FileLogger>().Single();
            Assert.Equal(Path.Combine(this.environment.ApplicationDataPath, "Diagnostics", "LoggingTest.log"), fileLogger.LogFilename);

            fileLogger.RotateNow();
            Logger.Log("second");

            // Single means the one rotation produced exactly one archive, and it holds the message
            // written before rotating.
            string archived = fileLogger.GetArchivedFiles(10).Single();
            Assert.Contains("first 1", File.ReadAllText(archived));
            // The archive matches the "*.log" pattern, so it keeps the .log extension in the
            // archive folder.
            Assert.Equal(new[] { archived }, FileLogger.GetLatestFiles(fileLogger.LogArchiveFolder, "*.log", 1));
            // FileShare.ReadWrite lets the read open the file even if the logger still has it open
            // for writing.
            using (var reader = new StreamReader(new FileStream(fileLogger.LogFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string current = reader.ReadToEnd();
                Assert.Contains("second", current);
                Assert.DoesNotContain("first 1", current);
            }
        }
    }
}
