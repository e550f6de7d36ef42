using Mono.Unix.Native;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Persistent machine password on current machine. Generated on first request.
    /// </summary>
    /// <remarks>
    /// KeyValueStorage is difficult to generalize as it is the legacy format for the settings initially written on Windows
    /// This class will be generalized.
    /// </remarks>
    public static class MachinePasswordManager
    {
        /// <summary>
        /// A fixed path under the install folder; the AppData folder must exist before a password
        /// can be written.
        /// </summary>
        public const string EncryptedPasswordFile = "/Library/Application Support/Evritro/GarnoDor/AppData/MachineKey";
        static object _lock = new object();
        
        static byte[] _encryptionKey;
        static byte[] EncryptionKey
        {
            get
            {
                // The key is derived once per process from the machine GUID, so it changes if the
                // GUID is regenerated.
                if (_encryptionKey == null)
                {
                    var machineGuid = LocalConfig.Current.PrepareMachineGuid();
                    var guidBytes = machineGuid.ToByteArray();
                    // A 16-byte GUID doubled gives 32 bytes, i.e. an AES-256 key.
                    _encryptionKey = guidBytes.Concat(guidBytes).ToArray();
                    Logging.Logger.Log($"[MachinePasswordManager.EncryptionKey] Generated from machineGuid {machineGuid}");
                }

                return _encryptionKey;
            }
        }

        /// <summary>
        /// Read the previously stored machine password or create one and save.
        /// </summary>
        public static string GetOrCreateGarnoDorMachinePassword()
        {
            // Serialises read-or-create so that two callers cannot each generate and save
            // different passwords.
            lock (_lock)
            {
                // A corrupt file or a changed key makes decryption throw instead of returning
                // null, so no new password is created in that case.
                var result = ReadPassword();
                if (result == null)
                {
                    result = CreateAndSavePassword();
                }

                return result ?? throw new InvalidOperationException("Create password returned null");
            }
        }

        /// <summary>
        /// Read previously persisted password
        /// </summary>
        private static string ReadPassword()
        {
            var encoded = ReadPasswordFile();
            if (encoded == null)
                return null;

            return DecryptPassword(encoded);
        }

        /// <summary>
        /// Create a random 16 byte password, store it encoded and return it decoded.
        /// </summary>
        private static string CreateAndSavePassword()
        {
            Logging.Logger.Log("[MachinePasswordManager.CreateAndSavePassword]");
            var passwordBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(passwordBytes);
            // 16 random bytes become a 24-character Base64 string, which is the password itself.
            var password = Convert.ToBase64String(passwordBytes);
            var encoded = EncryptPassword(password);
            WritePasswordFile(encoded);
            return password;
        }

        /// <summary>
        /// Input format:
        /// First byte must be 1. (format version)
        /// Next 16 bytes are the IV for the AES encryption
        /// Remaining bytes are the encrypted password.
        /// </summary>
        private static string DecryptPassword(byte[] encrypted)
        {
            // The version byte is skipped but not checked; bytes 1 to 16 are the IV and the
            // ciphertext starts at offset 17.
            var iv = encrypted.Skip(1).Take(16).ToArray();
            using var aes = new AesCryptoServiceProvider() { Key = EncryptionKey, IV = iv };
            using var decryptor = aes.CreateDecryptor();
            var decryptedPayload = decryptor.TransformFinalBlock(encrypted, 1 + 16, encrypted.Length - 1 - 16);
            return Encoding.UTF8.GetString(decryptedPayload);
        }

        /// <summary>
        /// Encrypt a password
        /// </summary>
        /// <remarks>
        /// Equivalent to KeyData.createKeyData. byte[] encryptPassword.
        /// </remarks>
        private static byte[] EncryptPassword(string password)
        {
            var unencryptedKeyData = System.Text.Encoding.UTF8.GetBytes(password);
            // A new GUID supplies exactly 16 bytes, matching the AES block size the IV must have.
            var iv = Guid.NewGuid().ToByteArray();
            using var aes = new AesCryptoServiceProvider() { Key = EncryptionKey, IV = iv };
            using var encryptor = aes.CreateEncryptor();
            var encryptedPayload = encryptor.TransformFinalBlock(unencryptedKeyData, 0, unencryptedKeyData.Length);

            // Add version as first byte and iv as next 16 bytes of output.
            // Version 1 is iv in bin then encrypted key data.
            return new byte[] { 1 }.Concat(iv).Concat(encryptedPayload).ToArray();
        }

        /// <summary>
        /// Save a file that only the owner can read
        /// </summary>
        private static void WritePasswordFile(byte[] bytes)
        {
            // The file is created and restricted to owner read/write before any content is
            // written.
            var fd = Syscall.open(EncryptedPasswordFile, OpenFlags.O_WRONLY | OpenFlags.O_CREAT | OpenFlags.O_TRUNC, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
            if (fd < 0)
                throw new IOException($"Cannot create {EncryptedPasswordFile}: {Stdlib.GetLastError()}");
            Syscall.close(fd);
            if (Mono.Unix.Native.Syscall.chmod(EncryptedPasswordFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR) != 0) // chmod 600
                throw new IOException($"Cannot restrict permissions of {EncryptedPasswordFile}: {Stdlib.GetLastError()}");
            File.WriteAllBytes(EncryptedPasswordFile, bytes);
        }

        /// <summary>
        /// Read password file or return null if it does not exist
        /// </summary>
        private static byte[] ReadPasswordFile()
        {
            try 
            {
                return File.ReadAllBytes(EncryptedPasswordFile);
            }
            catch (FileNotFoundException)
            {
                // Only a missing file counts as "no password"; a missing directory or a permission
                // error propagates.
                return null;
            }
        }
    }
}
