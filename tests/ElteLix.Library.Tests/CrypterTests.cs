/*
 * Checks both crypters in the library: RC4 with a byte-array key, round-tripped through Base64,
 * and RSA with its key persisted in a named key container.
 */
using System;
using System.Text;
using ElteLix.Library;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class CrypterTests
    {
        [Fact]
        public void RC4RoundTripsThroughBase64AndDependsOnTheKey()
        {
            var crypter = new RC4Crypter(Encoding.ASCII.GetBytes("0123456789abcdef"));
            // The Base64 text is decoded and compared with the plaintext to show that the bytes
            // were actually changed, not just encoded.
            var encrypted = crypter.EncryptToBase64String("secret text");

            Assert.NotEqual("secret text", Encoding.UTF8.GetString(Convert.FromBase64String(encrypted)));
            Assert.Equal("secret text", crypter.DecryptFromBase64StringToString(encrypted));
            // Decrypting with a different 16-byte key must not give back the plaintext.
            Assert.NotEqual("secret text", new RC4Crypter(Encoding.ASCII.GetBytes("another key 1234")).DecryptFromBase64StringToString(encrypted));

            // The published RC4 test vector: key "Key", plaintext "Plaintext".
            var buffer = Encoding.ASCII.GetBytes("Plaintext");
            // Crypt transforms the buffer in place, so the same array holds the ciphertext
            // afterwards.
            RC4Crypter.Crypt(buffer, Encoding.ASCII.GetBytes("Key"));
            Assert.Equal("BBF316E8D940AF0AD3", BitConverter.ToString(buffer).Replace("-", ""));
        }

        [Fact]
        public void RSARoundTripsWithAPersistedContainerKey()
        {
            // A GUID suffix makes the container name unique, so runs do not share or overwrite a
            // key.
            var container = "ElteLixTests" + Guid.NewGuid().ToString("N");
            using (var crypter = new RSACrypter(container))
            {
                crypter.CreateAndPersistKey();
                var encrypted = crypter.Encrypt("secret text");
                // A second instance opened on the same container name decrypts the text, which
                // proves the key was stored in the container and not only held in memory.
                using (var second = new RSACrypter(container))
                {
                    Assert.Equal("secret text", second.DecryptToString(encrypted));
                }
                crypter.DeleteKey();
            }
        }
    }
}
