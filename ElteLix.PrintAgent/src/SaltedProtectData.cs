/*
 * Protects a byte array under a password as the "PDv1" magic, an 8-byte random salt, AES-CBC
 * ciphertext and the first 16 bytes of an HMAC-SHA256 over everything before it. Both directions
 * derive one key from the salt followed by the UTF-8 password through DoubleMd5. Unprotect reads
 * the salt from the blob to rebuild that key, checks the tag and only then decrypts.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.PrintAgent
{
    class SaltedProtectData
    {
        public static readonly byte[] MagicBytes = Encoding.UTF8.GetBytes("PDv1");
        public static readonly int MagicSize = MagicBytes.Length;
        public static readonly int SaltSize = 8;

        /// <summary>
        /// PDv1 || salt (8B) || aes128 || hmac16(PDv1 || salt || aes128), keyed with double_md5(salt || password)
        /// </summary>
        public static byte[] Protect(string password, byte[] data)
        {
            var result = new MemoryStream();
            byte[] salt = new byte[SaltSize];
            new RNGCryptoServiceProvider().GetBytes(salt);
            
            // Store magic-bytes and salt for verification
            result.Write(MagicBytes, 0, MagicSize);
            result.Write(salt, 0, SaltSize);

            byte[] key = salt.Concat(Encoding.UTF8.GetBytes(password)).DoubleMd5();
            // The derived key goes in as GetAesCryptor's iv argument and its first 16 bytes as the
            // key argument, and the same key also keys the HMAC; Unprotect must pair them
            // identically.
            Aes aes = SecurityUtil.GetAesCryptor(key, key.Take(16).ToArray());
            using (aes)
            {
                var hmac = new HMACSHA256(key);
                using (hmac)
                {
                    // Encrypt to another intermediate stream
                    var intermediate = new MemoryStream();
                    using (var cs = new CryptoStream(intermediate, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    // ToArray is read after the using block because disposing the CryptoStream
                    // writes the final PKCS7 block; MemoryStream.ToArray still works once the
                    // stream is closed.
                    byte[] encrypted = intermediate.ToArray();
                    result.Write(encrypted, 0, encrypted.Length);

                    // Compute HMAC over magic + salt + encrypted
                    byte[] sig = hmac.ComputeHash(result.ToArray());
                    // Only the first 16 of the 32 HMAC bytes are appended; the tag covers magic,
                    // salt and ciphertext as written so far.
                    result.Write(sig, 0, 16);

                    return result.ToArray();
                }
            }
        }

        public static byte[] Unprotect(string password, byte[] data)
        {
            // 28 bytes (4 magic, 8 salt, 16 tag) is the shortest blob accepted; a 28-byte blob
            // yields an empty ciphertext range.
            if (data == null || data.Length < MagicSize + SaltSize + 16 || !data.Take(MagicSize).SequenceEqual(MagicBytes))
                throw new ArgumentException("PDv1 magic bytes not found");

            byte[] salt = new byte[SaltSize];
            Array.Copy(data, MagicSize, salt, 0, SaltSize);

            byte[] key = salt.Concat(Encoding.UTF8.GetBytes(password)).DoubleMd5();
            Aes aes = SecurityUtil.GetAesCryptor(key, key.Take(16).ToArray());
            using (aes)
            {
                var hmac = new HMACSHA256(key);
                using (hmac)
                {
                    // Retrieve encrypted portion
                    int encryptedOffset = MagicSize + SaltSize;
                    // E.g. a 60-byte blob has its ciphertext at offset 12 with length 60 - 12 - 16
                    // = 32.
                    int encryptedLength = data.Length - encryptedOffset - 16;

                    // Check HMAC
                    byte[] storedMac = data.Skip(data.Length - 16).ToArray();
                    byte[] computedMac = hmac.ComputeHash(data, 0, data.Length - 16).Take(16).ToArray();
                    if (!storedMac.SequenceEqual(computedMac))
                        throw new CryptographicException("Calculated HMAC not equal to one in header");

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(data, encryptedOffset, encryptedLength);
                    }
                }
            }
        }

    }
}
