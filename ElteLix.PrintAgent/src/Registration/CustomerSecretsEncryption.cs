/*
 * Reads the site encryption key file and decrypts its text using the registered region as the
 * password. The default location, one directory above the registration path, is decrypted once and
 * cached in a static field. A folder passed by the caller is always read fresh and never cached. A
 * missing file is logged and returns null without caching, so later calls try again.
 */
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security;
using System.Security.Principal;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.Registration
{
    internal static class CustomerSecretsEncryption
    {
        public const string InstallPasswordFileName = "SiteEncryptionKey.txt";
        private static readonly string LocalInstallPasswordFile =
            Utilities.PathCombine(LocalConfig.Current.RegistrationPath, InstallPasswordFileName);

        static string _password;

        static string CurrentRegion
        {
            get
            {
                return LocalConfig.Current.GetRegisteredRegion();
            }
        }

        public static string ReadInstallationPassword(string folder = null)
        {
            string dir = folder ?? Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "..");
            string path = Utilities.PathCombine(dir, InstallPasswordFileName);

            string password;
            if (folder != null || _password == null)
            {
                if (!File.Exists(path))
                {
                    Logging.Logger.LogError("Site Encryption Key not found at " + path + ", exiting");
                    return null;
                }

                string encrypted = File.ReadAllText(path);
                // The region is read at the time of decryption, so the cached default password
                // reflects the region as it was on the first successful read.
                password = SecurityUtil.DecryptWithPassword(encrypted, CurrentRegion);
                if (folder == null)
                {
                    _password = password;
                }
            }
            else
            {
                password = _password;
            }
            return password;
        }
    }
}
