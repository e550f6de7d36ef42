/*
 * Keeps a job's data in one file per instance, named by a random Guid inside a folder that
 * defaults to an IppCore folder under the temp path. Writing creates or truncates the file,
 * reading a missing file yields an empty stream, and disposing deletes the file.
 */
using System;
using System.IO;
using ElteLix.IppCore.Net;

namespace ElteLix.IppCore {
	internal class FileJobDataStorage : IJobDataStorage, IDisposable {
		public readonly Guid Id = Guid.NewGuid();

		public FileJobDataStorage() {
			Folder = Path.Combine(Path.GetTempPath(), nameof(IppCore));
		}

		public FileJobDataStorage(string folder) {
			Folder = folder;
		}

		public string Folder { get; }

		public string Filename => Path.Combine(Folder, Id.ToString());

		public int JobDataLength {
			get {
				try {
					var fileInfo = new FileInfo(Filename);
					// A missing file, an unreadable one, or one longer than int.MaxValue (the
					// checked cast throws) all report 0.
					return fileInfo.Exists ? checked((int)fileInfo.Length) : 0;
				} catch {
				}
				return 0;
			}
		}

		public Stream OpenRead() {
			return File.Exists(Filename) ? File.OpenRead(Filename) : Stream.Null;
		}

		public Stream OpenWrite() {
			if (!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			return new FileStream(Filename, FileMode.Create, FileAccess.Write);
		}

		public void Dispose() {
			Cleanup();
		}

		void Cleanup() {
			try {
				File.Delete(Filename);
			} catch (Exception e) {
				Logger.Log("[Cleanup.Dispose] Failed to delete file {0}, Exception: {1}", Filename, e.Message);
			}
		}
	}

	internal class FileJobDataStorageFactory : IJobDataStorageFactory {
		public IJobDataStorage Create() => new FileJobDataStorage();
	}
}
