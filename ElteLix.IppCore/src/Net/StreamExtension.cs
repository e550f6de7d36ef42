/*
 * Stream helpers for byte-level HTTP parsing. OffLoadTo copies an exact byte count from one stream
 * to another. ReadLine reads a single line as UTF-8, one byte at a time, so nothing past the line
 * end is consumed.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace ElteLix.IppCore.Net
{
    static class StreamExtension
    {
        public static void OffLoadTo(this Stream src, Stream dst, int size)
        {
            byte[] buffer = new byte[4096];
            int read_count = 0;
            // Copies in chunks of at most 4096 bytes. For example, a size of 10000 with full reads
            // takes 4096, then 4096, then 1808. A size of zero or less copies nothing.
            while (read_count < size)
            {
                int bytesRead = src.Read(buffer, 0, System.Math.Min(size - read_count, buffer.Length));
                if (bytesRead == 0)
                {
                    // A zero-byte read means the source ended before size bytes arrived.
                    throw new IOException("Source stream is unexpectly closed.");
                }
                dst.Write(buffer, 0, bytesRead);
                read_count += bytesRead;
            }
        }

        public static string ReadLine(this Stream stream)
        {
            var byteList = new List<byte>();
            const int maxBufSz = 32 * 1024 - 1;
            var encounterR = false;
            // Reads at most 32767 bytes. A longer line comes back truncated, and its remainder
            // stays in the stream for the next read.
            for (int i = 0; i < maxBufSz; i++)
            {
                var content = stream.ReadByte();

                // EOS
                if (content < 0)
                {
                    break;
                }

                // \r
                if (content == '\r')
                {
                    // The '\r' itself is never stored. If a byte other than '\n' follows it, the
                    // flag resets and that '\r' is dropped from the line.
                    encounterR = true;
                }

                // \n
                else if (content == '\n')
                {
                    // line ends with \r\n
                    if (encounterR)
                    {
                        break;
                    }
                    // Broken line ('\n' before '\r')
                    else
                    {
                        Logger.Log("[StreamExtension.ReadLine] warning, encounter '\\n' without a '\\r'");
                        break;
                    }
                }

                // line content
                else
                {
                    encounterR = false;
                    byteList.Add((byte)content);
                }
            }
            // At end of stream, whatever was read so far is returned, or an empty string if
            // nothing was read.
            return Encoding.UTF8.GetString(byteList.ToArray());
        }
    }
}
