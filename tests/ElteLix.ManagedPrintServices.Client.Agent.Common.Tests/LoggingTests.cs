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
        public void DefaultLoggingWritesAFileThatIsArchivedOnRotation()
        {
            Logger.InitializeDefaultLogging("LoggingTest");
            Logger.Log("first {0}", 1);
            var fileLogger = Logger.GetLoggers().OfType<FileLogger>().Single();
            Assert.Equal(Path.Combine(this.environment.ApplicationDataPath, "Diagnostics", "LoggingTest.log"), fileLogger.LogFilename);
            Assert.Contains("first 1", File.ReadAllText(fileLogger.LogFilename));

            fileLogger.RotateNow();
            Logger.Log("second");
            fileLogger.RotateNow();

            var archived = fileLogger.GetArchivedFiles(10).ToList();
            Assert.Equal(2, archived.Count);
            Assert.Contains("second", File.ReadAllText(archived[0]));
            Assert.Contains("first 1", File.ReadAllText(archived[1]));
            Assert.Equal(archived.Take(1), FileLogger.GetLatestFiles(fileLogger.LogArchiveFolder, "*.log", 1));
        }

        [Fact]
        public void FileLoggerRotatesBySizeAndKeepsTheNewestArchives()
        {
            string folder = Path.Combine(this.environment.ApplicationDataPath, "SizeLog");
            var logger = new FileLogger("Size", folder, 200, 2);
            for (int i = 0; i < 12; i++)
            {
                logger.Log("line {0} with some text to pass the size limit", i);
            }

            Assert.Equal(2, logger.GetArchivedFiles(10).Count());
            Assert.Contains("line 11", File.ReadAllText(logger.GetArchivedFiles(1).Single()));
        }
    }
}
