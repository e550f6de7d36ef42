/*
 * Checks the CSV formatting rules while the thread runs under the de-DE culture, which would write
 * 1.5 as "1,5". Text is quoted with embedded quotes doubled and CR LF turned into spaces, numbers
 * are written invariant and unquoted, booleans are quoted in lower case, and null becomes an empty
 * quoted field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ElteLix.Library;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class CsvWriterTests
    {
        [Fact]
        public void WritesQuotedEscapedTextAndInvariantNumbers()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The original culture is saved first and restored in the finally block, so later
            // tests on this thread are not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var stream = new MemoryStream();
                // UTF8Encoding(false) writes no byte-order mark, so the stream bytes can be
                // compared with the expected string directly.
                using (var writer = new CsvWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write("say \"hi\",\r\nbye");
                    writer.Write(1.5);
                    writer.Write(true);
                    writer.WriteNewLine();
                    writer.Write((string)null);
                    writer.Write(new DateTime(2020, 1, 31, 13, 5, 9));
                    writer.Flush();
                    // The line break the writer emits is changed to CR LF before comparing, so the
                    // expected text holds on any platform. Each embedded CR and LF was already
                    // replaced by a space.
                    Assert.Equal("\"say \"\"hi\"\",  bye\",1.5,\"true\"\r\n\"\",\"2020-01-31 13:05:09\"",
                        Encoding.UTF8.GetString(stream.ToArray()).Replace(Environment.NewLine, "\r\n"));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
