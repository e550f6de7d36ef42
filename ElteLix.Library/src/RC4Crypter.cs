using System;

namespace ElteLix.Library
{
    /// <summary>
    /// RC4 Algoritm Implementation
    /// http://en.wikipedia.org/wiki/RC4
    /// </summary>
    public sealed class RC4Crypter : Crypter
    {
        // Instantiation ...................................................................... 

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RC4Crypter()
            : base()
        {
        }

        /// <summary>
        /// Class constructor which associates a specific key with an RC4 Crypter.
        /// </summary>
        /// <param name="key"></param>
        public RC4Crypter(byte[] key)
            : base(key)
        {
        }

        // Public Method ......................................................................

        /// <summary>
        /// Method used to decrypt data.
        /// </summary>
        /// <param name="dataToDecrypt">byte data that we wish to decrypt</param>
        /// <returns></returns>
        public override byte[] Decrypt(byte[] dataToDecrypt)
        {
            if (dataToDecrypt == null)
            {
                throw new ArgumentNullException("dataToDecrypt");
            }

            var dataClone = (byte[])dataToDecrypt.Clone();
            RC4Crypter.Crypt(dataClone, Key);
            return dataClone;
        }

        /// <summary>
        /// Method used to encrypt data.
        /// </summary>
        /// <param name="dataToEncrypt">byte data that we wish to encrypt</param>
        /// <returns></returns>
        public override byte[] Encrypt(byte[] dataToEncrypt)
        {
            if (dataToEncrypt == null)
            {
                throw new ArgumentNullException("dataToEncrypt");
            }

            var dataClone = (byte[])dataToEncrypt.Clone();
            RC4Crypter.Crypt(dataClone, Key);
            return dataClone;
        }

        // Public Static Methods ...................................................................

        /// <summary>
        /// Crypt buffer using default key.
        /// </summary>
        /// <param name="buffer"></param>
        public static void Crypt(byte[] buffer)
        {
            RC4Crypter.Crypt(buffer, Crypter.GetDefaultKey());
        }

        /// <summary>
        /// Fast
        /// Based on wikipedia solution
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="key"></param>
        public static void Crypt(byte[] buffer, byte[] key)
        {
            var S = new byte[256];

            // Init Key - refer to wiki article
            for (var index = 0; index < S.Length; index++)
            {
                S[index] = (byte)index;
            }

            // Set up state based on key
            var key_index = 0;
            var j = 0;
            var temp = (byte)0;
            
            for (var index = 0; index < S.Length; index++)
            {
                j = (key[key_index] + S[index] + j) % 256;
                temp = S[index];
                S[index] = S[j];
                S[j] = temp;
                key_index = (key_index + 1) % key.Length;
            }

            // Generate key-stream, mix with data to get cipher stream
            var x = (byte)0;
            var y = (byte)0;

            for (var data_index = 0; data_index < buffer.Length; data_index++)
            {
                x = (byte)((x + 1) % 256);
                y = (byte)((S[x] + y) % 256);
                temp = S[x];
                S[x] = S[y];
                S[y] = temp;
                buffer[data_index] ^= S[(S[x] + S[y]) % 256];
            }
        }
    }
}
