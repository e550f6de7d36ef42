/*
 * Supplies a per-machine password, which Main installs as SecurityUtil's data-protection password
 * provider, and keeps it AES-encrypted in an owner-only file. The first call finds no file, builds
 * a password from a new GUID, encrypts it with a key derived from the machine GUID and writes it.
 * Later calls read and decrypt that file, so the password stays the same across runs as long as
 * the machine GUID does. A lock serializes read-or-create, so concurrent callers in one process
 * get the same password.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Mono.Unix.Native;
using ElteLix.Library;
using ElteLix.PrintAgent.Logging;
using AES = System.Security.Cryptography;

namespace ElteLix.PrintAgent
{
    public static class MachinePasswordManager
    {
        /// <summary>
        /// Hard-coded path; it matches ApplicationDataPath only while the company folder stays
        /// "Evritro".
        /// </summary>
        public const string EncryptedPasswordFile = "/Library/Application Support/Evritro/GarnoDor/AppData/MachineKey";

        private static readonly object _lock = new object();

        private static byte[]? _encryptionKey;
        /// <summary>
        /// The machine's 16-byte GUID repeated twice gives a 32-byte key, so AES runs with a
        /// 256-bit key; it is computed once per process.
        /// </summary>
        private static byte[] EncryptionKey
        {
            get
            {
                if (_encryptionKey == null)
                {
                    var guid = LocalConfig.Current.PrepareMachineGuid();
                    var guidBytes = guid.ToByteArray();
                    _encryptionKey = guidBytes.Concat(guidBytes).ToArray();
                    Logger.Log("[MachinePasswordManager.EncryptionKey] Generated from machineGuid");
                }

                return _encryptionKey;
            }
        }

        public static string GetOrCreateGarnoDorMachinePassword()
        {
            lock (_lock)
            {
                // Creation runs only when no file exists; a file that is present but fails to
                // decrypt throws instead of being replaced.
                return ReadPassword() ?? CreateAndSavePassword() ?? throw new InvalidOperationException("Create password returned null");
            }
        }

        private static string? ReadPassword()
        {
            var encrypted = ReadPasswordFile();
            if (encrypted == null)
            {
                return null;
            }

            return DecryptPassword(encrypted);
        }

        private static string? CreateAndSavePassword()
        {
            Logger.Log($"[MachinePasswordManager.CreateAndSavePassword]");

            // The 16 GUID bytes encode to a 24-character Base64 string ending in "==".
            string password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            byte[] encryptedPassword = EncryptPassword(password);
            WritePasswordFile(encryptedPassword);
            return password;
        }

        private static string DecryptPassword(byte[] encrypted)
        {
            // Layout is one format byte, 16 IV bytes, then ciphertext, so the format byte is
            // skipped and decryption starts at offset 17.
            var iv = encrypted.Skip(1).Take(16).ToArray();

            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider
            {
                Key = EncryptionKey,
                IV = iv,
            })
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] decrypted = decryptor.TransformFinalBlock(encrypted, 17, encrypted.Length - 17);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
        }

        private static byte[] EncryptPassword(string password)
        {
            byte[] plainText = System.Text.Encoding.UTF8.GetBytes(password);
            // A new GUID supplies the 16-byte IV, matching the AES block size. Example: a
            // 24-character password is 24 UTF-8 bytes, padded by the default PKCS7 in CBC mode to
            // 32 ciphertext bytes, so the file is 1 + 16 + 32 = 49 bytes.
            byte[] iv = Guid.NewGuid().ToByteArray();

            using (AES.Aes aes = AES.Aes.Create())
            {
                aes.Key = EncryptionKey;
                aes.IV = iv;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] encrypted = encryptor.TransformFinalBlock(plainText, 0, plainText.Length);

                    // encrypted = 0x01 || IV || CiphertextWithPadding
                    return new byte[] { 0x01 }.Concat(iv).Concat(encrypted).ToArray();
                }
            }
        }

        private static void WritePasswordFile(byte[] bytes)
        {
            // Owner read/write only; the file is created and restricted before any content is
            // written.
            int fd = Syscall.open(EncryptedPasswordFile, OpenFlags.O_WRONLY | OpenFlags.O_CREAT | OpenFlags.O_TRUNC, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
            // The descriptor is closed straight away; open is used only to create and truncate the
            // file.
            if (fd < 0)
                throw new IOException($"Cannot create {EncryptedPasswordFile}: {Stdlib.GetLastError()}");
            Syscall.close(fd);
            // The mode given to open applies only to a newly created file and is reduced by the
            // umask, so this chmod also enforces 0600 on an existing file.
            if (Syscall.chmod(EncryptedPasswordFile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR) != 0) // -rw-------
                throw new IOException($"Cannot restrict permissions of {EncryptedPasswordFile}: {Stdlib.GetLastError()}");
            // WriteAllBytes reopens the now-restricted file and writes the encrypted bytes.
            File.WriteAllBytes(EncryptedPasswordFile, bytes);
        }

        private static byte[]? ReadPasswordFile()
        {
            try
            {
                // Only FileNotFoundException means no password yet; other errors, such as a
                // missing AppData directory, reach the caller.
                return File.ReadAllBytes(EncryptedPasswordFile);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
    }
}
