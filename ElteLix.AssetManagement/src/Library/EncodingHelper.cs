/*
 * Wraps a text encoding, chosen by name or by instance, and decodes byte buffers to strings with
 * control characters removed. The shared Default instance uses ASCII.
 */
using System;
using System.Linq;
using System.Text;

namespace ElteLix.AssetManagement.Library
{
    internal sealed class EncodingHelper
    {
        public EncodingHelper(String encodingName)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("encodingName", encodingName);
            this.Encoding = Encoding.GetEncoding(encodingName);
        }

        public EncodingHelper(Encoding encoding)
        {
            ArgumentValidator.ValidateArgumentNotNull("encoding", encoding);
            this.Encoding = encoding;
        }
        public static readonly EncodingHelper Default = new EncodingHelper(Encoding.ASCII);

        public String Decode(Byte[] buffer)
        {
            ArgumentValidator.ValidateArgumentNotNull("buffer", buffer);
            return Decode(buffer, buffer.Length);
        }

        public String Decode(Byte[] buffer, Int32 count)
        {
            ArgumentValidator.ValidateArgumentNotNull("buffer", buffer);
            // Decodes the first count bytes, then keeps only characters that Char.IsControl
            // rejects. For example, bytes for "ab\r\n" give "ab". A count past the buffer length
            // makes GetString throw.
            return Encoding.GetString(buffer, 0, count).Where(c => !Char.IsControl(c)).Aggregate(new StringBuilder(), (sb, c) => sb.Append(c)).ToString();
        }

        public override String ToString()
        {
            return Encoding.EncodingName;
        }

        public Encoding Encoding { get; private set; }
    }
}
