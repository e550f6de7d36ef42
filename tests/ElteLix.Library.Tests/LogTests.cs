/*
 * Checks the static Log: file rollover at a size limit, filtering by debug level, and the
 * errors-only mode. Log settings are process-wide, so each test instance gets its own folder in
 * the constructor and Dispose resets the settings and deletes the folder.
 */
using System;
using System.IO;
using ElteLix.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteLix.Library.Tests
{
    public class LogTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ElteLixLogTests" + Guid.NewGuid().ToString("N"));
        private readonly string logFile;

        public LogTests()
        {
            Directory.CreateDirectory(folder);
            logFile = Path.Combine(folder, "test.log");
            Log.Enabled = true;
            // Pointing Log at a file in this instance's folder keeps tests from writing to each
            // other's files.
            Log.FileName = logFile;
        }

        public void Dispose()
        {
            Log.FileName = string.Empty;
            Log.MaxFileSizeMB = 0;
            Log.DebugLevel = 0;
            Log.OnlyErrorsToFile = false;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FileRollsOverToBakOnceItReachesMaxSize()
        {
            Log.MaxFileSizeMB = 1;
            // A single line longer than 1 MiB reaches the limit, so the file is moved to ".bak"
            // right away and no current log file is left.
            Log.ReportInfo("first " + new string('x', 1024 * 1024));
            Assert.True(File.Exists(logFile + ".bak"));
            Assert.False(File.Exists(logFile));

            // The next write starts a new log file, while the old text stays in the backup.
            Log.ReportWarning("second {0}", 2);
            Assert.Contains("second 2", File.ReadAllText(logFile));
            Assert.Contains("first", File.ReadAllText(logFile + ".bak"));
        }

        [Fact]
        public void LargeMaxSizeDoesNotRollOverEveryLine()
        {
            // 4096 MB is 4,294,967,296 bytes, more than a 32-bit integer can hold. Two short lines
            // must still go to the same file with no rollover.
            Log.MaxFileSizeMB = 4096;
            Log.ReportInfo("first");
            Log.ReportInfo("second");
            Assert.False(File.Exists(logFile + ".bak"));
            Assert.Contains("first", File.ReadAllText(logFile));
        }

        [Fact]
        public void DebugLevelAndOnlyErrorsDecideWhatReachesTheFile()
        {
            Log.DebugLevel = 5;
            Log.ReportDebug(5, "kept {0}", "debug");
            // Level 5 equals DebugLevel and is kept, while a level of Routine plus 5 is dropped.
            Log.ReportDebug(ImportanceLevel.Routine + 5, "dropped debug");
            // From here on only errors and exceptions reach the file, so the info line is dropped.
            Log.OnlyErrorsToFile = true;
            Log.ReportInfo("dropped info");
            Log.ReportError(102814, "failed {0}", "parse");
            Log.ReportException(new InvalidOperationException("boom"));

            var text = File.ReadAllText(logFile);
            Assert.Contains("kept debug", text);
            Assert.Contains("boom", text);
            // The error code is written in brackets before the formatted message.
            Assert.Contains("[102814] failed parse", text);
            Assert.DoesNotContain("dropped", text);
        }
    }
}
