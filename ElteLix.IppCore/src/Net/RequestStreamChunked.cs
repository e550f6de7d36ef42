using System;
using System.Globalization;
using System.IO;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// A request body sent with "Transfer-Encoding: chunked": each chunk is a hex size line, the
	/// data and CRLF; a zero size ends the body, followed by optional trailers and an empty line.
	/// </summary>
	sealed class RequestStreamChunked : ReadonlyStream
	{
		int chunkRemaining;
		bool finished;

		public RequestStreamChunked(Stream stream)
			: base(stream)
		{
		}

		protected override int ReadBody(byte[] buffer, int offset, int count)
		{
			if (finished) return 0;
			if (chunkRemaining == 0) {
				var sizeLine = InnerStream.ReadLine();
				// Chunk extensions after ';' are ignored.
				var sizeText = sizeLine.Split(';')[0].Trim();
				int size;
				if (!int.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) || size < 0) {
					HasError = true;
					finished = true;
					return 0;
				}
				if (size == 0) {
					// Trailer headers up to the empty line are skipped.
					for (int i = 0; i < 1024 && !string.IsNullOrEmpty(InnerStream.ReadLine()); ++i) { }
					finished = true;
					return 0;
				}
				chunkRemaining = size;
			}
			int n = InnerStream.Read(buffer, offset, Math.Min(count, chunkRemaining));
			if (n <= 0) {
				HasError = true;
				finished = true;
				return 0;
			}
			chunkRemaining -= n;
			if (chunkRemaining == 0) {
				// The CRLF after the chunk data.
				InnerStream.ReadLine();
			}
			return n;
		}
	}
}
