/*
 * Checks FileLock on a unique temp file. A write lock shuts out a second lock until the first is
 * disposed, read locks share with each other and keep a writer out, and a lock file in a missing
 * directory throws.
 */
using System;
using System.IO;
using ElteLix.Library;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class FileLockTests
    {
        [Fact]
        public void WriteLockExcludesOthersUntilDisposedAndReadLocksShare()
        {
            var file = Path.Combine(Path.GetTempPath(), "ElteLixLock" + Guid.NewGuid().ToString("N") + ".lck");
            try
            {
                using (var first = new FileLock(file))
                {
                    Assert.True(first.Lock(0));
                    using (var second = new FileLock(file))
                    {
                        // The second lock fails even with a 200 timeout, because the first still
                        // holds the lock.
                        Assert.False(second.Lock(200));
                        // Disposing the first lock releases it, so the second can take the lock.
                        // The later Dispose from its using block runs on an already disposed
                        // object.
                        first.Dispose();
                        Assert.True(second.Lock(200));
                    }
                }

                using (var reader1 = new FileLock(file))
                using (var reader2 = new FileLock(file))
                using (var writer = new FileLock(file))
                {
                    // Passing true asks for a shared lock, so two readers both succeed, and the
                    // writer then fails at once.
                    Assert.True(reader1.Lock(0, true));
                    Assert.True(reader2.Lock(0, true));
                    Assert.False(writer.Lock(0));
                }

                // The folder does not exist, so taking the lock throws DirectoryNotFoundException.
                Assert.Throws<DirectoryNotFoundException>(() => new FileLock(Path.Combine(file + ".missing", "x.lck")).Lock(0));
            }
            finally
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(file);
            }
        }
    }
}
