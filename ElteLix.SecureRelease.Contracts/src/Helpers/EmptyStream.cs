/*
 * Supplies a read-only, forward-only stream with no content. Length and Position are always 0 and
 * Flush does nothing, while seeking, setting length or position, and writing all throw
 * NotSupportedException.
 */
using System;
using System.IO;

namespace ElteLix.SecureRelease.Contracts.Helpers
{
    /// <summary>
    /// A readable stream with no content, sent where a message body needs a stream but has no data.
    /// </summary>
    public class EmptyStream : Stream
    {
        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return false; } }

        public override long Length { get { return 0; } }

        public override long Position
        {
            get { return 0; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Returning 0 without touching the buffer tells any reader it is at the end, so copy loops
        /// stop on the first call.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
