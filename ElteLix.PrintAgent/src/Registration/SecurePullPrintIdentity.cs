/*
 * Holds a SecureKey and saves it to a DPAPI-protected file under the application data path. The
 * RSA key properties decrypt the stored key halves with the site key on every read. The site key
 * comes from CustomerSecretsEncryption, which caches the default one after its first read. Loading
 * from disk happens only when LocalConfig's ModePreAv92 is set; otherwise, or when the file is
 * missing, the load returns false and leaves the current key unchanged.
 */
using System.Security;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Utility;
using ElteLix.Utility;

namespace ElteLix.PrintAgent.Registration
{
    public class SecurePullPrintIdentity
    {
        public static string localSecureKeyFile = Utilities.PathCombine(
            LocalConfig.Current.ApplicationDataPath,
            "SpoolerService", "Registration", "SecureKey.bin");

        private SecureKey _secureKey;
        public SecurePullPrintIdentity() { }

        public void SetSecureKey(SecureKey secureKey)
        {
            SecureKey = secureKey;
        }

        public SecureKey SecureKey
        {
            get
            {
                return _secureKey;
            }
            private set
            {
                _secureKey = value;
            }
        }

        internal string SiteKey { get { return CustomerSecretsEncryption.ReadInstallationPassword(); } }
        /// <summary>
        /// SecureKey must be set first, through SetSecureKey or a successful load, or this throws
        /// NullReferenceException; each read decrypts again.
        /// </summary>
        internal string PrivateRsaKey { get { return SecureKey.PrivateRsaKey.DecryptAes(SiteKey); } }
        internal string PublicRsaKey { get { return SecureKey.PublicRsaKey.DecryptAes(SiteKey); } }

        public void SaveLocalEncryptedSecureKey()
        {
            DpapiUtility.SaveDpapiEncryptedFile(localSecureKeyFile, SecureKey.Serialize());

        }

        public bool LoadLocalEncryptedSecureKey()
        {
            if (LocalConfig.Current.ModePreAv92)
            {
                // A null result means the file could not be loaded; the false return lets the
                // caller fall back to another registration path.
                byte[] data = DpapiUtility.LoadDpapiEncryptedFile(localSecureKeyFile);
                if (data != null)
                {
                    SecureKey = SecureKey.Deserialize(data);
                    return true;
                }
                else
                {
                    LogError.WriteEntry("SecureKey.bin not found, falling back to UserNameTokenRegistration");
                    return false;
                }    
            }
            else return false;
        }
    }
}
