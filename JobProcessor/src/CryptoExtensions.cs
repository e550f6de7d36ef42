using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Byte, string and stream helpers used by SecurityUtil and SaltedProtectData.
    /// </summary>
    internal static partial class CryptoExtensions
    {
        public static byte[] Base64Decode(this string base64) => Convert.FromBase64String(base64);

        public static string Base64Encode(this byte[] data) => Convert.ToBase64String(data);

        public static string ToUTF8String(this byte[] data) => Encoding.UTF8.GetString(data);

        public static bool StartsWith(this byte[] data, byte[] prefix) => data.Length >= prefix.Length && data.Take(prefix.Length).SequenceEqual(prefix);

        public static byte[] Concat(this byte[] first, byte[] second) => Enumerable.Concat(first, second).ToArray();

        /// <summary>
        /// A length of -1 takes the rest of the array.
        /// </summary>
        public static byte[] CopySubArrayAt(this byte[] data, int start, int length)
        {
            if (length < 0) length = data.Length - start;
            var result = new byte[Math.Max(0, Math.Min(length, data.Length - start))];
            Array.Copy(data, start, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// MD5 of the MD5: a 16-byte (AES-128) key.
        /// </summary>
        public static byte[] DoubleMd5(this byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(md5.ComputeHash(data));
            }
        }

        public static void Write(this Stream stream, string text, Encoding encoding)
        {
            var bytes = encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static string ReadAllString(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The password of the given provider, or null (the caller then uses the machine password).
        /// </summary>
        public static string CustomeProviderOrDefault(this Func<string> provider) => provider?.Invoke();

        public static void Use(this Aes aes, Action<Aes> action)
        {
            using (aes)
            {
                action(aes);
            }
        }
    }
}
