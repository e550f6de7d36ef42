using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Communication;

namespace ElteLix.PrintAgent
{
    public static class InformationProtectionHelper
    {
        #region Public methods

        /// <summary>
        /// Unified one way hash method
        /// </summary>
        /// <param name="str">The string to be hashed, if already hashed 'str' itself is returned</param>
        /// <returns>The hashed string can be log, database or network safe</returns>
        public static string Hash(string str)
        {
            // Output is the prefix "Hash-SHA1:" followed by the Base64 of the first 12 digest
            // bytes, 16 characters, since 12 bytes encode without padding.
            const string HashMethod = "SHA1";
            const int HashMethodLength = 12;

            // Null and empty pass through unchanged.
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // to prevent double hashing
            if (str.StartsWith(string.Format("Hash-{0}:", HashMethod), StringComparison.OrdinalIgnoreCase))
            {
                return str;
            }

            using (var hashAlgorithm = new SHA1CryptoServiceProvider())
            {
                // UTF-8 bytes are hashed, so equal strings always give equal output across
                // machines.
                var bytes = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(str));
                return string.Format("Hash-{0}:{1}", HashMethod, Convert.ToBase64String(bytes.Take(HashMethodLength).ToArray()));
            }
        }
        #endregion
    }
}
