using System;
using System.IO;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// A request body of known Content-Length: reads exactly that many bytes from the connection.
	/// </summary>
	sealed class RequestStream : ReadonlyStream
	{
		long remaining;

		public RequestStream(Stream stream, long contentLength)
			: base(stream)
		{
			remaining = contentLength;
		}

		protected override int ReadBody(byte[] buffer, int offset, int count)
		{
			if (remaining <= 0) return 0;
			int n = InnerStream.Read(buffer, offset, (int)Math.Min(count, remaining));
			if (n <= 0) {
				// The connection ended before Content-Length bytes arrived.
				HasError = true;
				return 0;
			}
			remaining -= n;
			return n;
		}
	}
}
