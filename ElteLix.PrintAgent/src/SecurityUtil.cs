/*
 * Wraps SaltedProtectData for the agent's byte, string and stream encryption and keeps fallbacks
 * to older formats. The byte and stream methods use the password from ProtectDataPasswordProvider.
 * On failure, the byte methods fall back to a byte XOR plus Windows DPAPI for the current user.
 * Encrypt and Decrypt work on base64 strings with a per-call or platform password and fall back to
 * the older byte path. The customer-secret methods add a "{PDv1}" text header and, for fixed-key
 * secrets, a second layer keyed by an HMAC of the secret's password.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public static class SecurityUtil
    {
        /// <summary>
        /// The salted format with the provider password is tried first. If that throws, the data is
        /// XORed and sealed with DPAPI for the current user with aditionalEntropy; the XOR writes
        /// back into the caller's array.
        /// </summary>
        public static byte[] Protect(byte[] data)
        {
            byte[] r = null;
            byte[] entropy = aditionalEntropy;
            try
            {
                string password = ProtectDataPasswordProvider();
                r = SaltedProtectData.Protect(password, data);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("[SecurityUtil] PrintAgentEncryptedString failed: {0}", ex.Message);

                Logger.LogVerbose("Call to ElteLix.PrintAgent.SecurityUtil.Protect - !{0}!", ex.Message);
                // try legacy encrypt
                var workAroundData = ProtectDataWorkAround(data, encrypt: true);
                r = ProtectedData.Protect(workAroundData, entropy, DataProtectionScope.CurrentUser);
            }
            return r;
        }

        /// <summary>
        /// Mirrors Protect: salted format first, otherwise DPAPI unprotect followed by the same
        /// XOR; a blob that fits neither lets the DPAPI exception propagate.
        /// </summary>
        public static byte[] Unprotect(byte[] data)
        {
            byte[] r = null;
            try
            {
                string password = ProtectDataPasswordProvider();
                r = SaltedProtectData.Unprotect(password, data);
                Logger.LogVerbose("[SecurityUtil] PrintAgentEncryptedString succeeded");
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("[SecurityUtil] PrintAgentEncryptedString failed: {0}", ex.Message);

                Logger.LogVerbose("Call to ElteLix.PrintAgent.SecurityUtil.Unprotect - !{0}!", ex.Message);
                r = ProtectedData.Unprotect(data, aditionalEntropy, DataProtectionScope.CurrentUser);
                // try legacy if it fails
                r = ProtectDataWorkAround(r, encrypt : false);
            }

            return r;
        }

        public static Func<string> ProtectDataPasswordProvider
        {
            set { protectDataPasswordProvider = value; }
            // Falls back to PlatformProtectData.Get0OrDefaultPassword when no provider was
            // assigned; only this class can read it, and the provider is invoked again for every
            // operation.
            private get { return protectDataPasswordProvider ?? PlatformProtectData.Get0OrDefaultPassword; }
        }

        /// <summary>
        /// This workaround bypasses it by XORing the bytes.
        /// We need it only on the server side for backwards compatibility because
        /// we can't change the stored keys in site database.
        /// </summary>
        private static byte[] ProtectDataWorkAround(byte[] data, bool encrypt)
        {
            // Copied from client side XorEvritroEncrypt.
            #region fixed xor values for CP4 compatibility
            byte[] fixedXorValue = new byte[64]{
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            #endregion

            // XOR is its own inverse, so one loop serves both directions; the table repeats every
            // 64 bytes, and results go back into data, which is also returned.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(data[i] ^ fixedXorValue[i % fixedXorValue.Length]);
            }

            return data;
        }

        // ReSharper disable once MemberHidesStaticFromOuterClass
        [Obsolete]
        internal static byte[] LegacyProtectDataWorkAround(byte[] data, bool encrypt)
        {
            return ProtectDataWorkAround(data, encrypt);
        }

        /// <summary>
        /// Encrypts through MachineEncrypt and returns base64 of the salted blob; unlike Encrypt
        /// there is no older-format fallback, and errors are logged and then rethrown.
        /// </summary>
        public static string Protect(string data)
        {
            if (data == null) // return null back to caller.
            {
                return null;
            }
            string base64Encrypted;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    MachineEncrypt(ms, stream =>
                    {
                        stream.Write(data, Encoding.UTF8);
                    });
                    base64Encrypted = Convert.ToBase64String(ms.ToArray());
                }
                return base64Encrypted;
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to encrypt items. {0}", e.Message);
                throw;   // throw error will avoid data out loss!
            }
        }
        public static string Unprotect(string base64)
        {
            if (base64 == null)  // return null back to caller.
            {
                return null;
            }
            // Non-base64 input throws FormatException, and a blob that is not a valid salted one
            // throws from MachineDecrypt, since this path has no fallback.
            var input = Convert.FromBase64String(base64);
            string s = null;
            // ReSharper disable once MemberHidesStaticFromOuterClass
            MachineDecrypt(new MemoryStream(input), stream =>
            {
                s = stream.ReadAllString();
            });
            return s;
        }

        internal static void MachineEncrypt(Stream outputStream, Action<Stream> writer)
        {
            string password = ProtectDataPasswordProvider();
            // The whole cleartext is buffered, because SaltedProtectData encrypts and tags one
            // complete array.
            using (var clear = new MemoryStream())
            {
                writer(clear);
                byte[] encrypted = SaltedProtectData.Protect(password, clear.ToArray());
                outputStream.Write(encrypted, 0, encrypted.Length);
            }
        }

        internal static void MachineDecrypt(Stream inputStream, Action<Stream> reader)
        {
            string password = ProtectDataPasswordProvider();
            using (var encrypted = new MemoryStream())
            {
                // The input is read to its end first, because the tag sits at the end of the blob
                // and is checked before anything is decrypted.
                inputStream.CopyTo(encrypted);
                using (var clear = new MemoryStream(SaltedProtectData.Unprotect(password, encrypted.ToArray())))
                {
                    reader(clear);
                }
            }
        }

      
        /// <summary>
        /// The password comes from CustomeProviderOrDefault on the given provider, or from the
        /// platform default for this input when that is null; any exception from either step or
        /// from encryption leads to LegacyEncrypt.
        /// </summary>
        public static string Encrypt(string input, Func<string> passwordProvider = null)
        {
            try
            {
                string password = passwordProvider.CustomeProviderOrDefault() ?? PlatformProtectData.Get1OrDefaultPassword(0, input);               
                return Convert.ToBase64String(SaltedProtectData.Protect(password, Encoding.UTF8.GetBytes(input)));
            }
            catch
            {
            }
            return LegacyEncrypt(input);
        }
        // See Encrypt. Make sure you update that method when updating this one.
        public static string Decrypt(string base64,  Func<string> passwordProvider = null, bool throwOnError = false) // true to throw exception
        {
            // The password is resolved outside the try, so failures here reach the caller instead
            // of the legacy path.
            string password = passwordProvider.CustomeProviderOrDefault() ?? PlatformProtectData.Get2OrDefaultPassword(0, base64, throwOnError);
            try
            {
                byte[] blob = base64.Base64Decode();
                // Only blobs starting with "PDv1" try the salted path; other values, and salted
                // ones that fail to decrypt, go to LegacyDecrypt.
                if (blob.StartsWith(SaltedProtectData.MagicBytes))
                    return Encoding.UTF8.GetString(SaltedProtectData.Unprotect(password, blob));
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Failed to decrypt salted value, trying legacy method - !{0}!", ex.Message);
            }

            return LegacyDecrypt(base64, throwOnError); // legacy method that supports what is in RTM
        }

        /// <summary>
        /// The site password is written by Encrypt like every other value of InstallConfig.ini, so
        /// it reads back the same way.
        /// </summary>
        public static string Decrypt(string base64, Func<string> passwordProvider, bool isReversible, bool throwOnError = false)
        {
            // Forwards to the three-argument overload with the same provider and error mode.
            return Decrypt(base64, passwordProvider, throwOnError);
        }

        internal static string EncryptWithPassword(string input, string password)
        {
            string primaryPassword = ProtectDataPasswordProvider();
            string encryptionMethod  ;
            // A "{PDv1}" marker in the password selects the site-password scheme and is stripped
            // out; without it the fixed-key scheme is used.
            if (new Regex(@"{PDv1}").IsMatch(password))
            {
                encryptionMethod = CustomerSecretsEncryptionMethods.SitePassword;
                password = password.Replace(SecurityUtil.CustomerSecretV1HeaderMagicStr, "");
            }
            else
            {
                encryptionMethod = CustomerSecretsEncryptionMethods.FixedKey;
            }
            string encrypted ;
            if (CustomerSecretsEncryptionMethods.FixedKey == encryptionMethod)
            {
                // Fixed-key secrets are encrypted twice: first with the secret's own password,
                // then, after base64, with keyPassword, the base64 HMAC-SHA256 of that password
                // keyed by the base64-decoded primary password. Each layer carries the "{PDv1}"
                // header from EncryptCustomerSecretV1.
                encrypted = EncryptCustomerSecretV1(Encoding.UTF8.GetBytes(input), password).Base64Encode();
                var keyHash = new FipsHMACSHA256(primaryPassword.Base64Decode());
                var keyPassword = Convert.ToBase64String(keyHash.ComputeHash(Encoding.UTF8.GetBytes(password)));
                encrypted = EncryptCustomerSecretV1(Encoding.UTF8.GetBytes(encrypted), keyPassword).Base64Encode();
            }
            else
            {
                // A site-password secret is a single salted blob without the "{PDv1}" text header.
                encrypted = Convert.ToBase64String(SaltedProtectData.Protect(password, Encoding.UTF8.GetBytes(input)));
            }

            return encrypted;
        }
        internal static string DecryptWithPassword(string base64, string password, bool throwOnError = false)
        {
            string encryptionMethod;
            if(new Regex(@"{PDv1}").IsMatch(password))
            {
            encryptionMethod = CustomerSecretsEncryptionMethods.SitePassword;
                password = password.Replace(SecurityUtil.CustomerSecretV1HeaderMagicStr, "");
            }
            else
            {
                encryptionMethod = CustomerSecretsEncryptionMethods.FixedKey;
            }
            // Layers come off in reverse order: the outer one with keyPassword, whose result is
            // the inner base64, then the inner one with the plain password. Exceptions here
            // propagate whatever throwOnError says.
            if(CustomerSecretsEncryptionMethods.FixedKey == encryptionMethod)
            {
                string primaryPassword = ProtectDataPasswordProvider();
                var keyHash = new FipsHMACSHA256(primaryPassword.Base64Decode());
                var keyPassword = Convert.ToBase64String(keyHash.ComputeHash(Encoding.UTF8.GetBytes(password)));
                var bytes = DecryptCustomerSecretV1(base64.Base64Decode(), keyPassword);
                var innerBase64 = bytes.ToUTF8String();
                return DecryptCustomerSecretV1(innerBase64.Base64Decode(), password).ToUTF8String();
            }

            try
            {
                return Encoding.UTF8.GetString(SaltedProtectData.Unprotect(password, base64.Base64Decode()));
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw new ArgumentException("Failed to decrypt");
            }

            // After a failed site-password decrypt without throwOnError, the input base64 is
            // returned unchanged.
            return base64;
        }

        internal static string GetEncryptionMethod(string base64)
        {
            byte[] blob = base64.Base64Decode();
            // Reports SitePassword when the decoded bytes begin with the six "{PDv1}" header
            // bytes, and FixedKey otherwise, including for blobs shorter than the header.
            return blob.Length >= CustomerSecretV1HeaderMagic.Length && blob.StartsWith(CustomerSecretV1HeaderMagic) ?
                CustomerSecretsEncryptionMethods.SitePassword : CustomerSecretsEncryptionMethods.FixedKey;
        }

        internal static byte[] EncryptCustomerSecretV1(byte[] blob, string decryptPassword)
        {
            // Prepends the UTF-8 "{PDv1}" header to the salted blob, so the result begins
            // "{PDv1}PDv1" followed by the salt; any "{PDv1}" in the password is removed first.
            return SecurityUtil.CustomerSecretV1HeaderMagic.Concat(
                SaltedProtectData.Protect(decryptPassword.Replace(SecurityUtil.CustomerSecretV1HeaderMagicStr, ""), blob));
        }

        internal static byte[] DecryptCustomerSecretV1(byte[] blob, string decryptPassword)
        {
            byte[] clear;
            byte[] magic = blob.CopySubArrayAt(0, SecurityUtil.CustomerSecretV1HeaderMagic.Length);
            // Headerless blobs are accepted too and unprotected as they are; either way "{PDv1}"
            // is removed from the password, as in EncryptCustomerSecretV1.
            if (magic.StartsWith(SecurityUtil.CustomerSecretV1HeaderMagic))
            {
                clear = blob.CopySubArrayAt(SecurityUtil.CustomerSecretV1HeaderMagic.Length, -1);
                clear = SaltedProtectData.Unprotect(decryptPassword.Replace(SecurityUtil.CustomerSecretV1HeaderMagicStr, ""), clear);
            }
            else
            {
                clear = SaltedProtectData.Unprotect(decryptPassword.Replace(SecurityUtil.CustomerSecretV1HeaderMagicStr, ""), blob);
            }
            return clear;
        }

        [Obsolete]
        internal static byte[] LegacyDecryptMPSCustomerSecret(byte[] blob)
        {
            // Uses a fixed built-in password through the same header-aware path.
            return DecryptCustomerSecretV1(blob, decryptPassword: "<LEGACY_CUSTOMER_SECRET_PASSWORD>");
        }

        [Obsolete]
        private static string LegacyEncrypt(string input)
        {
            // Protect tries the salted format before DPAPI; Encoding.ASCII turns each non-ASCII
            // character into '?', so only ASCII text round-trips through LegacyDecrypt.
            byte[] b = SecurityUtil.Protect(Encoding.ASCII.GetBytes(input));
            return Convert.ToBase64String(b, Base64FormattingOptions.InsertLineBreaks);
        }

        [Obsolete]
        private static string LegacyDecrypt(string base64, bool throwOnError = false)
        {
            string legacyClear = null;
            try
            {
                // Unprotect tries the salted format and then DPAPI, so this path reads both kinds
                // of blob.
                byte[] clear = Unprotect(base64.Base64Decode());
                legacyClear = Encoding.ASCII.GetString(clear);
            }
            catch (Exception exception)
            {
                if (throwOnError)
                    throw;

                Logger.LogVerbose("Failed to convert decrypt result into string! Will return base64 (e.g. assuming value is in plain text). Cause: {0}", exception.Message);

                // So, we may be looking at a value that resembles base-64 but is not encrypted. We need
                // to return such values as-is for backward compatibility. Thankfully, decrypted result
                // is ASCII compatible and we can try to convert back to plain text.
                try
                {
                    legacyClear = Encoding.ASCII.GetString(Convert.FromBase64String(base64));
                }
                catch (Exception e)
                {
                    Logger.LogError("Double failure to convert base64! {0}", e.Message);
                }
                // When the value is not even base64, the original string is returned as-is.
                if(legacyClear == null)
                    legacyClear = base64;
            }

            return legacyClear;
        }

        [Obsolete]
        public static void Encrypt(Stream outputStream, string iv, Action<Stream> writer)
        {
            // GetAesCryptor takes key and IV from fixedAesKey and fixedIv whatever iv holds;
            // disposing the CryptoStream writes the final padded block and closes outputStream.
            GetAesCryptor(iv).Use(crypto =>
            {
                using (CryptoStream cs = new CryptoStream(outputStream, crypto.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    writer(cs);
                }
            });
        }

        public static void Decrypt(Stream inputStream, Aes aes, Action<Stream> reader)
        {
            // Disposing the CryptoStream also closes inputStream.
            using (var cs = new CryptoStream(inputStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
            {
                reader(cs);
            }
        }

        [Obsolete]
        public static void Decrypt(Stream inputStream, string iv, Action<Stream> reader)
        {
            GetAesCryptor(iv).Use(c =>
            {
                Decrypt(inputStream, c, reader);
            });
        }

        [Obsolete] 
        private static Aes GetAesCryptor(string iv = null)
        {
            Aes crypto = Aes.Create();
            crypto.Mode = CipherMode.CBC;
            crypto.Padding = PaddingMode.PKCS7;
            //aesKey and IV were retrieved from an sni hook
            //and then hardcoded to prevent key exchange
            byte[] aesKey = fixedAesKey;

            byte[] aesIV = fixedIv;

            crypto.Key = aesKey;
            crypto.IV = aesIV;
            return crypto;
        }

        public static Aes GetAesCryptor(byte[] iv, byte[] key)
        {
            var crypto = Aes.Create();
            // Returns null when Aes.Create yields null; otherwise the key must be 16, 24 or 32
            // bytes and the IV 16 bytes, or the setters throw.
            if (crypto == null)
                return null;
            crypto.Mode = CipherMode.CBC;
            crypto.Padding = PaddingMode.PKCS7;
            crypto.Key = key;
            crypto.IV = iv;
            return crypto;
        }

        /// <summary>
        /// Returned by GetEncryptionMethod and compared in EncryptWithPassword and
        /// DecryptWithPassword to pick a branch.
        /// </summary>
        public static class CustomerSecretsEncryptionMethods
        {
            public const string FixedKey = "FixedKey";
            public const string SitePassword = "SitePassword";
        }

        static Func<string> protectDataPasswordProvider;
        //These values are required
        //for compatibility with Electron.Library
        static byte[] aditionalEntropy = new byte[] {
            0,
            0,
            0,
            0,
            0
        };

        //AES Encrypted text can only be decrypted if the same key is used.
        //Hence, the value was hardcoded here to prevent key exchange.
        static byte[] fixedAesKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_CHAR_AES_KEY____");
        static byte[] fixedIv = Encoding.UTF8.GetBytes("REPLACE_16B_IV__");
        static string CustomerSecretV1HeaderMagicStr { get { return "{PDv1}"; } }
        /// <summary>
        /// Returns a fresh UTF-8 array of the header on each access.
        /// </summary>
        internal static byte[] CustomerSecretV1HeaderMagic { get { return Encoding.UTF8.GetBytes(CustomerSecretV1HeaderMagicStr); } }

    }
}
