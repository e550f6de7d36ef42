/*
 * Derives key material from a password string and a salt string. The salt text is first hashed
 * with SHA-1 into a fixed 20-byte salt. That salt and the password then feed Rfc2898DeriveBytes
 * with its default iteration count. The resulting byte stream supplies the key first and the IV
 * second. A static generator with built-in inputs provides one shared key for callers.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.AssetManagement.Library.Security
{
    public sealed class KeyGenerator
    {
        /// <summary>
        /// Null arguments become empty strings, so GenerateKey never hands null to the encoder or
        /// the derivation.
        /// </summary>
        public KeyGenerator(string password, string salt)
        {
            Password = password ?? String.Empty;
            Salt = salt ?? String.Empty;
        }

        public static string SharedKey()
        {
            // Sizes 256/64 yield a 32-byte key, which encodes to 44 Base64 characters; the 8-byte
            // IV is discarded.
            var result = SharedKeyGenerator().GenerateKey(256, 64).Key;
            return Convert.ToBase64String(result);
        }

        public static KeyGenerator SharedKeyGenerator()
        {
            return new KeyGenerator("<shared-key-password>", "<shared-key-salt>");
        }

        public CrypterKey GenerateKey(int keySize, int ivSize)
        {
            var salt = default(byte[]);
            using (var cryptoProvider = new SHA1CryptoServiceProvider())
            {
                salt = cryptoProvider.ComputeHash(Encoding.UTF8.GetBytes(Salt));
            }
            // Key and IV are consecutive reads from one derivation stream, so the order matters:
            // swapping the two GetBytes calls changes both values. Sizes are given in bits and
            // divided by 8, so 256 gives 32 bytes and a size such as 100 is truncated to 12.
            using (var win32 = new Rfc2898DeriveBytes(Password, salt))
            {
                return new CrypterKey
                {
                    Key = win32.GetBytes(keySize / 8),
                    Iv = win32.GetBytes(ivSize / 8)
                };
            }
        }

        public string Password { get; private set; }

        public string Salt { get; private set; }

        public struct CrypterKey
        {
            public byte[] Key;
            public byte[] Iv;
        }
    }
}
