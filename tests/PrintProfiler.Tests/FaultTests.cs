/*
 * Exercises the profiler's fault tests. TempFilesFaultTest counts files in the spool folder
 * against a limit, DiskSpaceFaultTest compares free space against a threshold, and
 * FaultConditions.Check runs a list of tests in order and reports the first fault. A test that
 * throws is itself reported as a fault, with its name and the exception message.
 */
using System;
using System.IO;
using Xunit;

namespace ElteLix.PrintAgent.PrintTracker.Tests
{
    public class FaultTests
    {
        /// <summary>
        /// Fault test whose check always throws, so the tests can see how Check reports an
        /// exception.
        /// </summary>
        class ThrowingTest : IFaultTest
        {
            public bool IsFaulted(out string errorMessage) { throw new IOException("disk gone"); }
            public string TestName { get { return "Throwing"; } }
        }

        [Fact]
        public void TempFilesFaultCountsEveryFileUnderTheSpoolFolder()
        {
            var folder = TestSupport.NewFolder();
            try
            {
                // Three files in all, one of them inside a subfolder, so the count covers
                // subfolders and every extension.
                Directory.CreateDirectory(Path.Combine(folder, "sub"));
                File.WriteAllText(Path.Combine(folder, "a.tmp"), "a");
                File.WriteAllText(Path.Combine(folder, "b.combi"), "b");
                File.WriteAllText(Path.Combine(folder, "sub", "c.spl"), "c");

                string message;
                // A limit of 3 with three files is not a fault, so a fault means the count is
                // strictly greater than the limit.
                Assert.False(new TempFilesFaultTest(folder, 3).IsFaulted(out message));
                Assert.Null(message);

                Assert.True(new TempFilesFaultTest(folder, 2).IsFaulted(out message));
                Assert.Equal(string.Format("Critical temporary file count exceeded, {0} > 2", folder), message);

                // A spool folder that does not exist counts as a fault, not as zero files.
                Assert.True(new TempFilesFaultTest(Path.Combine(folder, "missing"), 10).IsFaulted(out message));
                Assert.StartsWith("Directory not found: ", message);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DiskSpaceFaultComparesFreeMegabytesOfTheSpoolDrive()
        {
            var folder = TestSupport.NewFolder();
            try
            {
                string message;
                // A threshold of 0 cannot fault, and long.MaxValue cannot be met, so the test
                // passes whatever the free space of the drive.
                Assert.False(new DiskSpaceFaultTest(folder, 0).IsFaulted(out message));
                Assert.Null(message);

                Assert.True(new DiskSpaceFaultTest(folder, long.MaxValue).IsFaulted(out message));
                Assert.StartsWith("Insufficient available disk space", message);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FaultChecksStopAtTheFirstFaultAndCountAThrowingTestAsOne()
        {
            var folder = TestSupport.NewFolder();
            try
            {
                string message;
                // Both tests pass, so Check returns false.
                Assert.False(FaultConditions.Check(new IFaultTest[] { new TempFilesFaultTest(folder, 5), new DiskSpaceFaultTest(folder, 0) }, out message));

                // The throwing test comes first and is reported as the fault, with its TestName
                // and the exception message.
                Assert.True(FaultConditions.Check(new IFaultTest[] { new ThrowingTest(), new TempFilesFaultTest(folder, 5) }, out message));
                Assert.Equal("An error occurred running fault test 'Throwing', disk gone", message);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
