using System;
using System.Globalization;
using System.IO;
using System.Threading;

using ElteLix.Library.Properties;

namespace ElteLix.Library
{
	/// <summary>
	/// This class does file locking.
	/// </summary>
	public sealed class FileLock : IDisposable
	{
		#region Properties
		// required file handle - do not add setters
		public FileStream LockFile
		{
			get { return lockFile; }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// initializes the lock
		/// </summary>
		/// <param name="fileName">name of file to lock - will be created if it does not exist</param>
		public FileLock( string fileName )
		{
			// initially not locked...
			this.fileName = fileName;
		}
		#endregion

		#region Methods
		private bool InternalLock( Int32 timeout, bool readLock )
		{
			DateTime
				initialTime = DateTime.Now;
			bool
				timedOut = false;

			// The wait keeps retrying until the file opens or the timeout runs out; once locked, a
			// later call returns true at once without reopening.
			while( !locked && !timedOut )
			{
				// make sure the directory exists
				string
					basePath = Path.GetDirectoryName( fileName );

				// try to throw a sensibly DirectoryNotfoundException
				if( basePath.Length > 0 && !Directory.Exists( basePath ) )
				{
					throw( new DirectoryNotFoundException( String.Format( CultureInfo.CurrentCulture, SR.PathNotFound, basePath ) ) );
				}

				// try to open the file; a read lock requires it to exist already
				try
				{
					if( readLock )
					{
						// A read lock allows other readers but no writers, and a missing file
						// fails with an IOException that is retried until the timeout.
						lockFile = File.Open( fileName, FileMode.Open, FileAccess.Read, FileShare.Read );
					}
					else
					{
						// A write lock allows no sharing and creates the file if it is absent.
						lockFile = File.Open( fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None );
					}
					locked = true;
				}
				catch( DirectoryNotFoundException )
				{
					// This is rethrown before the IOException handler, which would otherwise retry
					// on it, because it derives from IOException.
					throw;
				}
				catch( IOException )
				{
					// we can't get a lock (another process already has one)
					// so wait for a while before re-checking if we didn't timeout yet
					if( -1 != timeout )
					{
						Thread.Sleep( 100 );
						DateTime
							currentTime = DateTime.Now;
						// Elapsed time is measured after the sleep, so a timeout of 0 still makes
						// one attempt and sleeps 100 ms before returning false.
						if( ( currentTime - initialTime ).TotalMilliseconds > timeout )
						{
							timedOut = true;
						}
					}
				}
			}

			return( locked );
		}

		/// <summary>
		/// Locks the file until it is disposed or the timeout elapses.
		/// </summary>
		/// <param name="timeout">timeout in milliseconds, -1 for infinite</param>
		/// <param name="readLock">indicator if its a read-only lock (allows another processes to attain read locks)</param>
		/// <returns>success of locking operation</returns>
		public bool Lock( Int32 timeout, bool readLock )
		{
			return( InternalLock( timeout, readLock ) );
		}

		/// <summary>
		/// Locks the file until it is disposed or the timeout elapses.
		/// </summary>
		/// <param name="timeout">timeout in milliseconds, -1 for infinite</param>
		/// <returns>success of locking operation</returns>
		public bool Lock( Int32 timeout )
		{
			return( InternalLock( timeout, false ) );
		}

		public void Dispose()
		{
			// free the lock
			if( null != lockFile )
			{
				// Disposing the stream releases the lock, and resetting the fields lets this
				// instance lock again.
				lockFile.Dispose();
				lockFile = null;
			}
			locked = false;
		}
		#endregion

		#region Data members
		private bool
			locked = false;
		private FileStream
			lockFile = null;
		private string
			fileName;
		#endregion
	}
}
