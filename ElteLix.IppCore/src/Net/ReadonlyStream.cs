using System;
using System.IO;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// Base of the request body streams: read-only, not seekable. HasError turns true when the body
	/// could not be read as framed (transport error or early end), so the connection is not reused.
	/// </summary>
	abstract class ReadonlyStream : Stream
	{
		protected readonly Stream InnerStream;
		bool closed;

		protected ReadonlyStream(Stream innerStream)
		{
			InnerStream = innerStream;
		}

		public bool HasError { get; protected set; }

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position {
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (closed) throw new ObjectDisposedException(GetType().Name);
			if (HasError) return 0;
			try {
				return ReadBody(buffer, offset, count);
			} catch {
				HasError = true;
				throw;
			}
		}

		/// <summary>
		/// Reads the next body bytes, 0 at the end of the body.
		/// </summary>
		protected abstract int ReadBody(byte[] buffer, int offset, int count);

		/// <summary>
		/// The unread rest of the body is read and dropped, so the next request on the connection
		/// starts at the right byte. The inner stream stays open.
		/// </summary>
		public override void Close()
		{
			if (!closed) {
				try {
					var buffer = new byte[4096];
					while (!HasError && Read(buffer, 0, buffer.Length) > 0) { }
				} catch {
				}
				closed = true;
			}
			base.Close();
		}

		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}
