/*
 * Keeps job data in a byte array that a write replaces only once its stream is disposed; until
 * then readers see the previous bytes or an empty stream.
 */
using System;
using System.IO;

namespace ElteLix.IppCore {
	internal class InMemoryJobDataStorage : IJobDataStorage, IDisposable {
		byte[] _data;

		public Stream OpenRead() {
			return _data == null ? Stream.Null : new MemoryStream(_data);
		}

		public int JobDataLength => _data?.Length ?? 0;

		public Stream OpenWrite() {
			var stream = new MemoryStreamNotifyingDisposing();
			stream.Disposing += OnDisposing;
			return stream;
		}

		public void Dispose() {
			_data = null;
		}

		void OnDisposing(object sender, EventArgs e) {
			var stream = (MemoryStreamNotifyingDisposing) sender;
			// Unsubscribes before copying, so a second Dispose of the same stream does not copy
			// again.
			stream.Disposing -= OnDisposing;
			_data = stream.ToArray();
		}

		private class MemoryStreamNotifyingDisposing : MemoryStream {
			public event EventHandler Disposing;
			protected override void Dispose(bool disposing) {
				Disposing?.Invoke(this, EventArgs.Empty);
				base.Dispose(disposing);
			}
		}
	}
}
