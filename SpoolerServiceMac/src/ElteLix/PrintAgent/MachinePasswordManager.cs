/*
 * Supplies a per-machine password that is kept AES-encrypted in a file, creating a random one on
 * first use. The key comes from the machine GUID, and the file holds a version byte 1, a 16-byte
 * IV and the ciphertext. Reading and creating run under one lock, so concurrent first callers get
 * the same password.
 */
using Mono.Unix.Native;
using ElteLix.SecurePullPrint.Core;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteLix.PrintAgent
{
    public static class MachinePasswordManager
    {
        public const string EncryptedPasswordFile = "/Library/Application Support/Evritro/GarnoDor/AppData/MachineKey";

        private static object _lock = new object();

        // encryption key is the machineGuid double-concatenated with itself
        private static byte[] _encryptionKey;

        /// <summary>
        /// A GUID is 16 bytes, so the doubled key is 32 bytes and selects AES-256; it is computed
        /// once and cached.
        /// </summary>
        private static byte[] EncryptionKey
        {
            get
            {
                if (_encryptionKey == null)
                {
                    var machineGuid = LocalConfig.Current.PrepareMachineGuid(null, false);
                    var bytes = machineGuid.ToByteArray();
                    _encryptionKey = bytes.Concat(bytes).ToArray();
                    Logger.Log("[MachinePasswordManager.EncryptionKey] Generated from machineGuid");
                }
                return _encryptionKey;
            }
        }

        /// <summary>
        /// A new password is made only when the file does not exist; errors from reading or
        /// decrypting an existing file propagate instead of leading to a new password.
        /// </summary>
        public static string GetOrCreateGarnoDorMachinePassword()
        {
            lock (_lock)
                return ReadPassword() ??
                CreateAndSavePassword() ??
                throw new System.InvalidOperationException("Create password returned null");
        }

        private static string ReadPassword()
        {
            var bytes = ReadPasswordFile();

            // if null we couldn't read the file, or it doesn't exist
            if (bytes == null)
                return null;

            // if decrypt fails an exception will be thrown
            return DecryptPassword(bytes);
        }

        /// <summary>
        /// Sixteen random GUID bytes in base64 give a 24-character password.
        /// </summary>
        private static string CreateAndSavePassword()
        {
            Logger.Log("[MachinePasswordManager.CreateAndSavePassword]");

            // create a machine password to encrypt and save
            var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            // encrypt, then create the file where it will be stored
            WritePasswordFile(EncryptPassword(password));

            return password;
        }

        private static string DecryptPassword(byte[] encrypted)
        {
            // Byte 0 is the version and is skipped; bytes 1 to 16 are the IV and the ciphertext
            // starts at offset 17.
            var iv = encrypted.Skip(1).Take(16).ToArray();

            using (var aesProvider = new AesCryptoServiceProvider
            {
                Key = EncryptionKey,
                IV = iv,
            })
            using (var decryptor = aesProvider.CreateDecryptor())
            {
                var decrypted = decryptor.TransformFinalBlock(encrypted, 17/*offset*/, encrypted.Length - 17/*length*/);
                return Encoding.UTF8.GetString(decrypted);
            }
        }

        private static byte[] EncryptPassword(string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            // A fresh GUID gives the 16 bytes AES needs as IV, new for each encryption.
            var iv = Guid.NewGuid().ToByteArray();

            using (var aesProvider = new AesCryptoServiceProvider
            {
                Key = EncryptionKey,
                IV = iv,
            })
            using (var encryptor = aesProvider.CreateEncryptor())
            {
                // With the default CBC mode and PKCS7 padding, a 24-byte password becomes 32 bytes
                // of ciphertext, so the file is 1 + 16 + 32 = 49 bytes.
                byte[] encrypted = encryptor.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);

                // Linux CborMetadataProvider expects the iv at offset 1 for a length of 16, then the password
                // following that - so this format is "version:1, iv:16, password:N"
                return new byte[] { 1 }.Concat(iv).Concat(encrypted).ToArray();
            }
        }

        private static void WritePasswordFile(byte[] bytes)
        {
            // Owner read/write only; the file is created and restricted before any content is
            // written.
            int fd = Syscall.open(EncryptedPasswordFile, OpenFlags.O_WRONLY | OpenFlags.O_CREAT | OpenFlags.O_TRUNC, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
            if (fd < 0)
                throw new IOException($"Cannot create {EncryptedPasswordFile}: {Stdlib.GetLastError()}");
            Syscall.close(fd);
            // The mode given to open applies only when the file is created and is reduced by the
            // umask, so chmod sets owner read/write on an existing file as well.
            if (Syscall.chmod(EncryptedPasswordFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR) != 0)
                throw new IOException($"Cannot restrict permissions of {EncryptedPasswordFile}: {Stdlib.GetLastError()}");
            // WriteAllBytes writes into the existing file, so it keeps the mode set above.
            File.WriteAllBytes(EncryptedPasswordFile, bytes);
        }

        private static byte[] ReadPasswordFile()
        {
            try
            {
                // Only a missing file maps to null; other errors, such as a missing directory,
                // propagate to the caller.
                return File.ReadAllBytes(EncryptedPasswordFile);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
    }
}
