using System;
using System.IO;
using ElteLix.SecureRelease.Library.Resources;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Wraps a stream to copy the start of it data
    /// to a memory stream before calling the wrapped stream.
    /// </summary>
    public class HeaderAnalysisStream : Stream
    {
        /// <summary>
        /// The wrapped stream receives every byte; memStream keeps only the first captureSize
        /// bytes, which are handed to the analyser once.
        /// </summary>
        private Stream stream;
        private MemoryStream memStream;
        private Action<Stream> analyser;
        private bool analysisDone = false;
        private int captureSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="HeaderAnalysisStream"/> class.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="analyser">The method to call when saving the captured data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="stream"/> or
        /// <paramref name="analyser"/> are null references.</exception>
        public HeaderAnalysisStream(
            Stream stream,
            Action<Stream> analyser) :
            this(stream, 8192, analyser) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="HeaderAnalysisStream"/> class.
        /// </summary>
        /// <param name="stream">The stream to wrap.</param>
        /// <param name="captureSize">The size of the "start of data".</param>
        /// <param name="analyser">The method to call when saving the captured data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="stream"/> or
        /// <paramref name="analyser"/> are null references.</exception>
        public HeaderAnalysisStream(
            Stream stream,
            int captureSize,
            Action<Stream> analyser)
        {
            this.stream = stream;
            this.analyser = analyser;
            this.captureSize = captureSize;
            // The capacity equals the capture limit, so the memory stream does not need to grow
            // while capturing.
            this.memStream = new MemoryStream(captureSize);
        }

        /// <summary>
        /// Frees the associated resources (stream and memory stream) and releases
        /// the last portion of the captured data.
        /// </summary>
        /// <param name="disposing">If <see langword="true"/> the stream is
        /// disposed, if <see langword="false"/>, the stream is not
        /// disposed.</param>
        protected override void Dispose(bool disposing)
        {
            // The analyser runs before the streams are disposed, because it reads memStream and
            // that must still be open.
            AnalyseTip();

            if (disposing && stream != null) 
            {
                stream.Dispose();
                stream = null;
            }

            if (disposing && memStream != null) 
            {
                memStream.Dispose();
                memStream = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Closes the stream and releases the last portion of the captured data.
        /// </summary>
        public override void Close()
        {
            // Close also triggers the analysis, so captured data reaches the analyser even when
            // the stream is closed rather than disposed.
            AnalyseTip();

            stream.Close();
        }

        /// <summary>
        /// Flushes the wrapped stream.
        /// </summary>
        public override void Flush()
        {
            stream.Flush();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown.</exception>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Captures the start of the data and then calls the wrapped stream.
        /// </summary>
        /// <remarks>This method captures the start of the data and then
        /// instantly calls the wrapped stream.</remarks>
        /// <inheritdoc/>
        public override void Write(byte[] source, int offset, int count)
        {
            // Make a copy so the underlying print processor
            // must pass don't touch the stream. This allows
            // users to interpret this content before leaving
            // Evritro print processor. We do this rather than
            // swallowing it here so that the spooler can also
            // keep the original job in its printer job queue.

            CopyTip(source, offset, count);

            // Every write goes to the wrapped stream in full; only the copy into memStream is
            // limited.
            stream.Write(source, offset, count);
        }

        /// <inheritdoc/>
        public override bool CanRead
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override bool CanWrite
        {
            get { return true; }
        }

        /// <inheritdoc/>
        public override long Length
        {
            // Length and Position come from the wrapped stream, not from the captured part.
            get { return stream.Length; }
        }

        /// <inheritdoc/>
        public override long Position
        {
            get { return stream.Position; }
            set { throw new NotSupportedException(); }
        }

        private void AnalyseTip()
        {
            // The analysisDone flag makes the analyser run at most once, even though both Close
            // and Dispose call this method.
            if (!analysisDone) 
            {
                // Rewinding lets the analyser read the captured bytes from the start.
                memStream.Seek(0, SeekOrigin.Begin);

                analyser(memStream);

                analysisDone = true;
            }
        }

        private void CopyTip(byte[] source, int offset, int count)
        {
            // Once the limit is reached further writes are not captured. For example, with a limit
            // of 8192 and 8000 bytes captured, a 500-byte write copies only 192 bytes.
            if (memStream.Length < this.captureSize)
            {
                int copyCount = Math.Min(count, this.captureSize - (int)memStream.Length);
                memStream.Write(source, offset, copyCount);
            }
        }
    }
}
