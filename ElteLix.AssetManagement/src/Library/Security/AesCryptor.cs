/*
 * Encrypts and decrypts with AES, taking text or bytes in and giving bytes or Base64 text out.
 * Every overload ends up in the byte-array Encrypt or Decrypt that takes a KeyGenerator. Text is
 * encoded as UTF-8 and ciphertext strings are Base64. The password-and-salt overloads first wrap
 * their arguments in a new KeyGenerator. Both the key and the IV are derived from that generator
 * on each call, so output is deterministic: the same password, salt and plaintext give the same
 * ciphertext, and only the same pair decrypts it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.AssetManagement.Library.Security
{
    public static class AesCryptor
    {
        /// <summary>
        /// Convert.FromBase64String throws a FormatException on malformed input before any key
        /// derivation runs.
        /// </summary>
        public static string DecryptToString(string base64, string password, string salt)
        {
            return DecryptToString(Convert.FromBase64String(base64), password, salt);
        }

        public static string DecryptToString(string base64, KeyGenerator keyGenerator)
        {
            return DecryptToString(Convert.FromBase64String(base64), keyGenerator);
        }

        public static string DecryptToString(byte[] bytes, string password, string salt)
        {
            return Encoding.UTF8.GetString(Decrypt(bytes, password, salt));
        }

        public static string DecryptToString(byte[] bytes, KeyGenerator keyGenerator)
        {
            return Encoding.UTF8.GetString(Decrypt(bytes, keyGenerator));
        }

        public static byte[] Decrypt(string base64, string password, string salt)
        {
            return Decrypt(Convert.FromBase64String(base64), password, salt);
        }

        public static byte[] Decrypt(byte[] bytes, string password, string salt)
        {
            return Decrypt(bytes, new KeyGenerator(password, salt));
        }

        /// <summary>
        /// Derives a 256-bit key and a 128-bit IV, which is 32 and 16 bytes and matches AES's key
        /// and block sizes. It then decrypts in one call using the provider's default mode and
        /// padding. Input must be whole blocks produced by Encrypt with the same password and salt;
        /// otherwise the padding check typically throws a CryptographicException.
        /// </summary>
        public static byte[] Decrypt(byte[] bytes, KeyGenerator keyGenerator)
        {
            var key = keyGenerator.GenerateKey(256, 128);

            using (var provider = new AesCryptoServiceProvider())
            {
                using (var transform = provider.CreateDecryptor(key.Key, key.Iv))
                {
                    return transform.TransformFinalBlock(bytes, 0, bytes.Length);
                }
            }
        }

        public static byte[] Encrypt(string input, string password, string salt)
        {
            return Encrypt(Encoding.UTF8.GetBytes(input), password, salt);
        }

        public static byte[] Encrypt(string input, KeyGenerator keyGenerator)
        {
            return Encrypt(Encoding.UTF8.GetBytes(input), keyGenerator);
        }

        public static byte[] Encrypt(byte[] bytes, string password, string salt)
        {
            return Encrypt(bytes, new KeyGenerator(password, salt));
        }

        /// <summary>
        /// Must use the same 256/128 sizes as Decrypt, or existing ciphertext no longer decrypts.
        /// With the default padding the output is rounded up to the next 16-byte block and always
        /// gains at least one pad byte. For example, 20 bytes becomes 32, and 16 bytes also becomes
        /// 32.
        /// </summary>
        public static byte[] Encrypt(byte[] bytes, KeyGenerator keyGenerator)
        {
            var key = keyGenerator.GenerateKey(256, 128);
            using (var provider = new AesCryptoServiceProvider())
            {
                using (var transform = provider.CreateEncryptor(key.Key, key.Iv))
                {
                    return transform.TransformFinalBlock(bytes, 0, bytes.Length);
                }
            }
        }

        public static string EncryptToString(string input, string password, string salt)
        {
            return EncryptToString(Encoding.UTF8.GetBytes(input), password, salt);
        }

        public static string EncryptToString(string input, KeyGenerator keyGenerator)
        {
            return EncryptToString(Encoding.UTF8.GetBytes(input), keyGenerator);
        }

        /// <summary>
        /// Output is the Base64 form of the padded ciphertext, so 16 bytes of input give 32 bytes,
        /// which encode to 44 characters.
        /// </summary>
        public static string EncryptToString(byte[] bytes, string password, string salt)
        {
            return Convert.ToBase64String(Encrypt(bytes, password, salt));
        }

        public static string EncryptToString(byte[] bytes, KeyGenerator keyGenerator)
        {
            return Convert.ToBase64String(Encrypt(bytes, keyGenerator));
        }
    }
}
