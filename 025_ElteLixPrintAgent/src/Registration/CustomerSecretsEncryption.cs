using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security;
using System.Security.Principal;
using ElteLix.Utility;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Utility;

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
                return CountryCode.GetRegion();
            }
        }

        /// <summary>
        /// Reads and decrypts the site key, caching it only when read from the default folder. A
        /// missing file returns null and is not cached, so later calls look again.
        /// </summary>
        public static string ReadInstallationPassword(string folder = null)
        {
            // The default folder is the parent of the registration path.
            string dir = folder ?? Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "..");
            string path = Utilities.PathCombine(dir, InstallPasswordFileName);

            string password;
            if (_password == null)
            {
                if (!File.Exists(path))
                {
                    LogError.WriteEntry("Site Encryption Key not found at " + path + ", exiting");
                    return null;
                }

                string encrypted = File.ReadAllText(path);
                // Decryption is bound to this machine and takes the current region code as input.
                password = CryptoProviderAes.DecryptOnMachine(encrypted, CurrentRegion);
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
