using System;
using System.Globalization;
using System.IO;
using System.Threading;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Lock a file with the location.
    /// </summary>
    public sealed class FileLock : IDisposable
    {
        /// <summary>
        /// Set only when the stream opened; it keeps the retry loop from reopening once a lock is
        /// held.
        /// </summary>
        private bool locked = false;
        private FileStream lockFile;

        /// <summary>
        /// File lock file. Null if the lock failed or the object has been disposed.
        /// </summary>
        public FileStream LockFile
        {
            get { return lockFile; }
        }

        private string fileName;

        //----------------------------------------------------------------------------------------
        // PUBLIC METHODS
        //----------------------------------------------------------------------------------------

        public FileLock(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Lock this file.
        /// </summary>
        /// <param name="timeout">Milli seconds (0 =try for one-time, -1 = infinite).</param>
        /// <param name="readLock">True to lock for reading only, false to lock for writing (which is also read locked).</param>
        /// <returns></returns>
        private bool InternalLock(int timeout, bool readLock)
        {
            DateTime tStart = DateTime.Now;
            bool timedOut = false;
            // Each pass rechecks the directory, so a folder removed while waiting turns into an
            // exception rather than a silent timeout.
            while (!locked && !timedOut)
            {
                string directoryPath = Path.GetDirectoryName(fileName);
                // A bare file name has an empty directory part and means the current directory, so
                // no check is made.
                if (directoryPath.Length > 0 && !Directory.Exists(directoryPath))
                {
                    throw new DirectoryNotFoundException(
                        String.Format(CultureInfo.CurrentCulture, SR.PathNotFound, directoryPath));
                }
                try
                {
                    if (readLock)
                    {
                        // A read lock needs the file to exist and lets other readers in; a missing
                        // file raises FileNotFoundException, which counts as an IOException and is
                        // retried.
                        lockFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    else
                    {
                        // A write lock creates the file when it is missing and shuts out every
                        // other open of it, readers included.
                        lockFile = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                            FileShare.None);
                    }
                    locked = true;
                }
                catch (DirectoryNotFoundException)
                {
                    // Rethrown ahead of the IOException handler, because
                    // DirectoryNotFoundException derives from IOException and a missing folder
                    // must not be retried forever.
                    throw;
                }
                catch (IOException)
                {
                    // Didn't get lock because another process has it locked.
                    if (timeout != -1)
                    {
                        // With timeout 0, one sleep of 100 ms already passes the limit, so exactly
                        // one attempt is made; with -1 the loop retries with no delay until the
                        // lock is taken.
                        Thread.Sleep(100);
                        // The timeout is checked only after a sleep, so a 250 ms timeout allows
                        // about three attempts.
                        if ((DateTime.Now - tStart).TotalMilliseconds > timeout)
                        {
                            timedOut = true;
                        }
                    }
                }
            }
            return locked;
        }

        /// <summary>
        /// Lock this file for writing (and read locked).
        /// </summary>
        /// <param name="timeout">Milliseconds (0 = try for one-time, -1 = infinite).</param>
        /// <param name="readLock">True to lock for reading only, false to lock for writing (which is also read locked).</param>
        /// <returns></returns>
        public bool Lock(int timeout, bool readLock)
        {
            return InternalLock(timeout, readLock);
        }

        /// <summary>
        /// Lock this file.
        /// </summary>
        /// <param name="timeout">Milli seconds (0 =try for one-time, -1 = infinite).</param>
        /// <returns></returns>
        public bool Lock(int timeout)
        {
            return InternalLock(timeout, false);
        }

        public void Dispose()
        {
            // Closing the stream releases the operating-system lock; a repeated call does nothing.
            if (lockFile != null)
            {
                lockFile.Dispose();
                lockFile = null;
            }
            locked = false;
        }
    }
}
