/*
 * Returns one machine-wide password, cached after the first call. Under the lock, the first call
 * either reads and unprotects the stored key file, or makes a new 32-byte random key, protects it,
 * writes it and returns its base64 form.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// The machine password SecurityUtil encrypts with when no host set ProtectDataPasswordProvider
    /// (the Mac hosts set their own): 32 random bytes, base64, kept DPAPI-protected (LocalMachine) in
    /// Registration\MachineKey.bin; where DPAPI is missing (Mono) the file holds the password itself.
    /// </summary>
    internal static class PlatformProtectData
    {
        private static readonly object sync = new object();
        private static string password;

        public static string Get0OrDefaultPassword()
        {
            lock (sync)
            {
                // The cache is set only on success, so if reading or unprotecting throws, the
                // field stays null and the next call tries again.
                if (password != null) return password;
                var file = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "MachineKey.bin");
                if (File.Exists(file))
                {
                    return password = Convert.ToBase64String(Unprotect(File.ReadAllBytes(file)));
                }
                var key = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                Utilities.EnsureFolderCreated(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, Protect(key));
                return password = Convert.ToBase64String(key);
            }
        }

        /// <summary>
        /// Index, input and throwOnError are ignored, so these overloads return the same password
        /// as Get0OrDefaultPassword.
        /// </summary>
        public static string Get1OrDefaultPassword(int index, string input) => Get0OrDefaultPassword();

        public static string Get2OrDefaultPassword(int index, string input, bool throwOnError) => Get0OrDefaultPassword();

        private static byte[] Protect(byte[] data)
        {
            // On these errors the raw key is written unprotected, which is the form Unprotect
            // recognises by its 32-byte length.
            try { return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine); }
            catch (Exception e) when (e is PlatformNotSupportedException || e is CryptographicException || e is DllNotFoundException) { return data; }
        }

        private static byte[] Unprotect(byte[] data)
        {
            // A 32-byte file is read as the raw key that Protect falls back to, so it is used as
            // is.
            if (data.Length == 32) return data;
            return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
        }
    }
}
