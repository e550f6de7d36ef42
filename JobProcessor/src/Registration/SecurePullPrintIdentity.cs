/*
 * Holds the site's secure pull-print key material in memory and persists it to a file whose bytes
 * pass through SecurityUtil.Protect. SetSecureKey or LoadLocalEncryptedSecureKey fill the key. The
 * read-only properties then expose parts of it and return null while no key is held.
 * SaveLocalEncryptedSecureKey writes the key back using DataContractSerializer.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Registration
{
    public class SecurePullPrintIdentity
    {
        /// <summary>
        /// Computed once at type initialization from ApplicationDataPath; saving and loading both
        /// use this path.
        /// </summary>
        public static string localSecureKeyFile = Utilities.PathCombine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "Registration", "SecureKey.bin");

        public SecurePullPrintIdentity()
        {
        }

	    public SecureKey SecureKey { get; private set; }
        internal string SiteKey => SecureKey?.SiteKey;

	    internal string PrivateRsaKey => SecureKey?.PrivateRsaKey;

        /// <summary>
        /// Derived on each read by importing the private key XML and exporting only its public
        /// parameters, so the result follows whatever PrivateRsaKey currently holds. Malformed XML
        /// makes FromXmlString throw here.
        /// </summary>
        internal string PublicRsaKey
        {
            get
            {
                if (SecureKey == null) return null;
                // We could just store the last imported key value to save doing this again,
                // but it's better to ask the lib to export it - it knows best how it was stored.
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(SecureKey.PrivateRsaKey);
                    return rsa.ToXmlString(false);
                }
            }
        }

        public void SetSecureKey(SecureKey secureKey)
        {
            if (secureKey == null) throw new ArgumentNullException(nameof(secureKey));

            SecureKey = secureKey;
        }

        // The key for this file is machine specific and is always encrypted
        public void SaveLocalEncryptedSecureKey()
        {
            if (SecureKey == null)
            {
                Logger.Log("[SecurePullPrintIdentity.SaveLocalEncryptedSecureKey] Skip since SecureKey is empty.");
                return;
            }

            try
            {
                using (var stream = new MemoryStream())
                {
                    var serializer = new DataContractSerializer(typeof(SecureKey));
                    serializer.WriteObject(stream, SecureKey);
                    Utilities.EnsureFolderCreated(Path.GetDirectoryName(localSecureKeyFile));
                    // Serializes to memory first, so only the output of SecurityUtil.Protect is
                    // written to the file.
                    File.WriteAllBytes(localSecureKeyFile, SecurityUtil.Protect(stream.ToArray()));
                }
                Logger.Log("[SecurePullPrintIdentity] Saved site key to encrypted file '{0}'", SecureKey.SiteKey.GetHashCode());
            }
            catch (Exception ex)
            {
                var msg = $"[SecurePullPrintIdentity] Could not save the local Secure Key file to '{localSecureKeyFile}' - {ex.Message}";
                Logger.LogError(msg);
                // Failures are logged and rethrown as ApplicationException with the original
                // exception as the inner exception, so callers see the failure.
                throw new ApplicationException(msg, ex);
            }
        }

        // Loads the key.
        public bool LoadLocalEncryptedSecureKey()
        {
            // Returns true only after the file has been read, unprotected and deserialized. A
            // missing file returns false and keeps any key already held, while any failure clears
            // SecureKey before returning false.
            try
            {
                if (File.Exists(localSecureKeyFile))
                {
                    using (var stream = new MemoryStream(SecurityUtil.Unprotect(File.ReadAllBytes(localSecureKeyFile))))
                    {
                        var reader = new DataContractSerializer(typeof(SecureKey));
                        SecureKey = (SecureKey)reader.ReadObject(stream);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[SecurePullPrintIdentity] Could not load the local Customer Key file from '{localSecureKeyFile}' - {ex.Message}");
                SecureKey = null;
            }
            return false;
        }
    }
}
