/*
 * Big-endian binary reading and writing for the IPP wire format. An abstract base defines
 * byte-level reads and builds signed 16- and 32-bit reads on top of ReadByte, so each subclass
 * only supplies the raw byte source. One subclass reads from a window of a byte array and the
 * other from a Stream. Static helpers decode integers at fixed offsets in a byte array and encode
 * integers into big-endian byte arrays for writers. The reader advances on each read, so values
 * must be read in wire order.
 */
using System;
using System.Linq;

namespace ElteLix.IppCore
{
    internal abstract class BinaryReaderBE
    {
        public abstract bool EOF { get; }
        public abstract byte ReadByte();
        public abstract byte[] ReadBytes(int count);
        public abstract byte[] ReadToEnd();
        public abstract void CopyTo(System.IO.Stream stream);

        /// <summary>
        /// Result is unsigned, 0 to 65535; bytes 01 02 give 258.
        /// </summary>
        public static int ReadInt16(byte[] bytes, int index)
        {
            return bytes[index] << 8 | bytes[index + 1];
        }

        public static int ReadInt32(byte[] bytes, int index)
        {
            return bytes[index] << 24 | bytes[index + 1] << 16 | bytes[index + 2] << 8 | bytes[index + 3];
        }

        /// <summary>
        /// Flips BitConverter's byte order; on a little-endian host 258 becomes 00 00 01 02.
        /// </summary>
        public static byte[] GetBytes(int i)
        {
            var bytes = BitConverter.GetBytes(i);
            Array.Reverse(bytes);
            return bytes;
        }

        public static byte[] GetBytes(short s)
        {
            var bytes = BitConverter.GetBytes(s);
            Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Signed: bytes FF FE give 65534, which the cast turns into -2.
        /// </summary>
        public short ReadInt16()
        {
            var high = ReadByte();
            var low = ReadByte();
            return (short)(high * 256 + low);
        }

        public int ReadInt32()
        {
            // Each half is cast to ushort so a high bit in the low half is not sign-extended over
            // the upper 16 bits when the halves are ORed.
            var high = (ushort)ReadInt16();
            var low = (ushort)ReadInt16();
            return high << 16 | low;
        }
    }

    /// <summary>
    /// Reads only the window from start to start+length; the window is not checked against the
    /// array's length.
    /// </summary>
    internal class BinaryBytesReaderBE : BinaryReaderBE
    {
        private readonly byte[] _bytes;
        private int _index;
        private readonly int _end;

        public BinaryBytesReaderBE(byte[] bytes, int start, int length)
        {
            _bytes = bytes;
            _index = start;
            _end = start + length;
        }

        public BinaryBytesReaderBE(byte[] bytes)
            : this(bytes, 0, bytes.Length)
        {

        }

        public override bool EOF
        {
            get
            {
                return _index >= _end;
            }
        }

        /// <summary>
        /// Reading past the window throws IndexOutOfRangeException instead of returning a sentinel.
        /// </summary>
        public override byte ReadByte()
        {
            if (_index < _end)
            {
                return _bytes[_index++];
            }
            throw new IndexOutOfRangeException();
        }

        /// <summary>
        /// Returns a copy, so callers may keep or change the result without touching the source
        /// array.
        /// </summary>
        public override byte[] ReadBytes(int count)
        {
            if (_index + count <= _end)
            {
                var copy = new byte[count];
                Array.Copy(_bytes, _index, copy, 0, count);
                _index += count;
                return copy;
            }
            throw new IndexOutOfRangeException();
        }

        public override byte[] ReadToEnd()
        {
            return ReadBytes(_end - _index);
        }

        /// <summary>
        /// Writes whatever is left in the window and moves the position to its end; a later
        /// ReadToEnd then yields an empty array.
        /// </summary>
        public override void CopyTo(System.IO.Stream stream)
        {
            var count = Math.Max(0, _end - _index);
            stream.Write(_bytes, _index, count);
            _index += count;
        }
    }

    internal class BinaryStreamReaderBE : BinaryReaderBE
    {
        private readonly System.IO.Stream _stream;

        public BinaryStreamReaderBE(System.IO.Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>
        /// A stream cannot report its end here, so callers must not loop on EOF with this reader.
        /// </summary>
        public override bool EOF
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override byte ReadByte()
        {
            var b = _stream.ReadByte();
            if (b < 0)
            {
                throw new System.IO.IOException("Cannot read ended stream");
            }
            return (byte)b;
        }

        public override byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            // Stream.Read may return fewer bytes than asked for, so the loop repeats until count
            // bytes arrive; a zero return means the stream ended early.
            for (int pos = 0; pos < count;)
            {
                var cnt = _stream.Read(bytes, pos, count - pos);
                if (cnt == 0)
                {
                    throw new System.IO.IOException("Cannot read ended stream");
                }

                pos += cnt;
            }
            return bytes;
        }

        /// <summary>
        /// Buffers the rest of the stream in memory and returns it as one array.
        /// </summary>
        public override byte[] ReadToEnd()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                _stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public override void CopyTo(System.IO.Stream stream)
        {
            _stream.CopyTo(stream);
        }
    }
}
