/*
 * Wraps a stream and forwards reads, writes, seeks and length changes to it until disposed.
 * Disposing only drops the reference, so later calls fail with ObjectDisposedException while the
 * Can* properties report false.
 */
using System;
using System.IO;

namespace ElteLix.Library
{
    /// <summary>
    /// Hands a stream to code that closes what it is given, while the owner keeps it open:
    /// Close/Dispose flush and detach, the inner stream stays open.
    /// </summary>
    public class NonClosingStream : Stream
    {
        private Stream inner;

        public NonClosingStream(Stream inner)
        {
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }
            this.inner = inner;
        }

        /// <summary>
        /// Length, Position and the forwarding methods go through this getter, so use after dispose
        /// throws instead of reaching the detached stream.
        /// </summary>
        private Stream Inner
        {
            get
            {
                if (inner == null)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return inner;
            }
        }

        /// <summary>
        /// These read the field directly, so after dispose they return false rather than throwing.
        /// </summary>
        public override bool CanRead { get { return inner != null && inner.CanRead; } }
        public override bool CanSeek { get { return inner != null && inner.CanSeek; } }
        public override bool CanWrite { get { return inner != null && inner.CanWrite; } }
        public override long Length { get { return Inner.Length; } }

        public override long Position
        {
            get { return Inner.Position; }
            set { Inner.Position = value; }
        }

        public override void Flush() { Inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return Inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return Inner.Seek(offset, origin); }
        public override void SetLength(long value) { Inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { Inner.Write(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            // Flush runs only on explicit disposal; a finalizer call (disposing false) skips it
            // but still detaches.
            if (disposing && inner != null)
            {
                inner.Flush();
            }
            inner = null;
            base.Dispose(disposing);
        }
    }
}
