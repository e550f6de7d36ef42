/*
 * Keeps an in-memory and on-disk cache of SNMPv3 configurations downloaded from the beacon
 * service, shared through one instance. The constructor loads the local secure key and the last
 * cached file. RefreshSettings then calls GetLatest, which stores the cache's timestamp on the
 * operation context, decrypts the downloaded passwords with the private RSA key, drops entries
 * that fail Validate, stamps the result with the current UTC time and saves it. After a
 * not-modified reply or a failure, the existing cache object comes back unchanged, and
 * RefreshSettings only swaps and logs when it gets a different object. Readers use
 * ConfigrationsUpdatedTime and SnmpV3ConfigurationList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent.Communication;
using static ElteLix.PrintAgent.Communication.Channels;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public sealed class SnmpConfigurationsManager
    {
        /// <summary>
        /// Guard flag for RefreshSettings: 0 when idle, 1 while a refresh runs, so only one caller
        /// at a time gets past the check.
        /// </summary>
        private int refreshInProgress = 0;
        /// <summary>
        /// Replaced as a whole by RefreshSettings; it starts as the file cache or an empty object,
        /// so it is not null after construction.
        /// </summary>
        private TimeStampedSnmpV3Configurations configurations;

        /// <summary>
        /// The key is loaded before any refresh can decrypt passwords; a missing or unreadable
        /// cache file yields an empty configuration set instead of an exception.
        /// </summary>
        private SnmpConfigurationsManager()
        {
            sppIdentity = new ElteLix.PrintAgent.Registration.SecurePullPrintIdentity();
            sppIdentity.LoadLocalEncryptedSecureKey();
            configurations = LoadConfigurationsFromFileNoThrow()??new TimeStampedSnmpV3Configurations();
        }
        /// <summary>
        /// Single shared instance, built by the static initializer when the type is first used; the
        /// private constructor blocks other instances.
        /// </summary>
        public static SnmpConfigurationsManager Instance { get; } = new SnmpConfigurationsManager();

        public void RefreshSettings()
        {
            // Atomically flips the flag from 0 to 1; a caller that finds it already at 1 returns
            // at once instead of starting a second download.
            if (Interlocked.CompareExchange(ref this.refreshInProgress, 1, 0) != 0)
            {
                Logger.Log("[SnmpConfigurationsManager.RefreshSettings] Refresh in progress, skip current call.");
                return;
            }
            try
            {
                Logger.Log("[SnmpConfigurationsManager.RefreshSettings] Downloading SnmpV3 configurations...");

                var newCache = GetLatest(configurations);
                // GetLatest returns the very same object when nothing new was obtained, so a
                // reference check is enough to decide whether to publish and log.
                if (!Object.ReferenceEquals(newCache, configurations))
                {
                    configurations = newCache;
                    Dump(newCache);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[SnmpConfigurationsManager.RefreshSettings] Exception occurred. Error:{0}", ex.Message);
            }
            finally
            {
                // Cleared in finally so that an exception in GetLatest does not leave refreshes
                // blocked forever.
                this.refreshInProgress = 0;
            }
        }

        /// <summary>
        /// Uses JsonWriteToFile with its default encrypted output, so the cache file holding
        /// decrypted passwords is written machine-encrypted; all failures are only logged.
        /// </summary>
        private static void SaveConfigurationsToFileNoThrow(TimeStampedSnmpV3Configurations configurations)
        {
            try
            {
                // If the folder cannot be created, EnsureFolderCreated only logs it; the write
                // below then throws and is caught here.
                Utilities.EnsureFolderCreated(LocalConfig.Current.SettingsCachePath);
                Utilities.JsonWriteToFile(SnmpConfigurationsCacheFilename, configurations);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[SnmpConfigurationsManager.SaveConfigurationssToFileNoThrow] Exception: {0}", ex.Message);
            }
        }
        /// <summary>
        /// Returns null when the file is missing or none of JsonReadFromFile's formats can be read;
        /// the constructor turns that null into an empty set.
        /// </summary>
        private static TimeStampedSnmpV3Configurations LoadConfigurationsFromFileNoThrow()
        {
            try
            {
                return Utilities.JsonReadFromFile<TimeStampedSnmpV3Configurations>(SnmpConfigurationsCacheFilename);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[SnmpConfigurationsManager.LoadConfigurationsFromFileNoThrow] Exception: {0}", ex.Message);
            }
            return null;
        }
        private static string SnmpConfigurationsCacheFilename { get { return Path.Combine(LocalConfig.Current.SettingsCachePath, "SnmpConfigurations.cache"); } }

        private static void Dump(TimeStampedSnmpV3Configurations configurations)
        {
            if (configurations == null)
            {
                return;
            }
            Logger.Log("[SnmpConfigurationsManager.Dump] LastModifiedTimeUtc: {0}", configurations.LastModifiedTimeUtc);
            // Configurations may be null, as in the empty cache built on a not-found reply; the
            // count is then logged as empty.
            Logger.Log("[SnmpConfigurationsManager.Dump] Valid SnmpV3Configuration Count: {0}", configurations.Configurations?.Count());
        }

        private TimeStampedSnmpV3Configurations GetLatest(TimeStampedSnmpV3Configurations existingCache)
        {
            using (var context = new ChannelOperationContext())
            {
                // With no cache this stays null; a newly created empty cache carries
                // DateTime.MinValue. After a failure, the context's StatusCode decides what is
                // returned.
                context.IfModifiedSince = existingCache?.LastModifiedTimeUtc;
                try
                {
                    // A null reply or a null list is treated as empty, so the counts and the cache
                    // below never see null.
                    var v3s = BeaconService.GetSnmpConfigurations() ?? new SnmpV3Configurations();
                    var newConfigurations = v3s.Configurations ?? Enumerable.Empty<SnmpV3Configuration>();
                    Logger.Log("[SnmpConfigurationsManager.GetLatest] Successfully got SnmpConfigurations from the server. Item count:{0}", newConfigurations.Count());

                    if (newConfigurations.Any())
                    {
                        // Without a usable private key, or if decryption throws, every entry is
                        // dropped. A single password that fails to decrypt becomes null instead,
                        // and Validate then rejects the entry if that protocol is enabled.
                        newConfigurations = DecryptPasswords(newConfigurations) ? newConfigurations : Enumerable.Empty<SnmpV3Configuration>();
                        // Where is lazy, so Validate runs, and logs, only when ToList materializes
                        // the list below.
                        newConfigurations = newConfigurations.Where(x => Validate(x));
                    }

                    // The timestamp is the local UTC time of this download, not a server value,
                    // and becomes the next IfModifiedSince.
                    var newCache = new TimeStampedSnmpV3Configurations
                    {
                        LastModifiedTimeUtc = DateTime.UtcNow,
                        CustomerGuid = v3s.CustomerGuid,
                        SnmpConfigurationGuid = v3s.SnmpConfigurationGuid,
                        Configurations = newConfigurations.ToList(),
                    };
                    SaveConfigurationsToFileNoThrow(newCache);

                    return newCache;
                }
                catch (Exception ex)
                {
                    // A not-modified or not-found reply arrives here as an exception; the
                    // context's status code separates these from other failures.
                    if (context.StatusCode == System.Net.HttpStatusCode.NotModified)
                    {
                        Logger.Log("[SnmpConfigurationsManager.GetLatest] Server says Not-Modified. Use the last configurations.");
                    }
                    else if (context.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        Logger.Log("[SnmpConfigurationsManager.GetLatest] Server says Not-Found. Use the empty configurations.");
                        // A not-found reply clears the cache: an empty set with a fresh timestamp
                        // is saved and returned as a new object, so RefreshSettings publishes it.
                        var emptyCache = new TimeStampedSnmpV3Configurations
                        {
                            LastModifiedTimeUtc = DateTime.UtcNow,
                        };
                        SaveConfigurationsToFileNoThrow(emptyCache);
                        return emptyCache;
                    }
                    else
                    {
                        Logger.LogError("[SnmpConfigurationsManager.GetLatest] Failed getting setting from server({0}). Use the existing configurations.", ex.Message);
                    }
                }
            }
            // Reached after a not-modified reply or any other failure; returning the same
            // reference tells RefreshSettings to keep its cache.
            return existingCache;
        }

        /// <summary>
        /// The time of the last download or not-found reply; an empty cache created at startup
        /// reports DateTime.MinValue.
        /// </summary>
        public System.DateTime? ConfigrationsUpdatedTime { get { return configurations?.LastModifiedTimeUtc; } }
        /// <summary>
        /// Never null: a missing cache or list yields an empty sequence.
        /// </summary>
        public IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList { get { return configurations?.Configurations ?? Enumerable.Empty<SnmpV3Configuration>(); } }

        private Registration.SecurePullPrintIdentity sppIdentity;

        /// <summary>
        /// Adds the local download time to the service's configuration type, so one object serves
        /// as the cache file content, the published list and the source of the next
        /// IfModifiedSince.
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/Beacon")]
        private class TimeStampedSnmpV3Configurations : SnmpV3Configurations
        {
            [DataMember]
            public DateTime LastModifiedTimeUtc { get; set; }
        }

        /// <summary>
        /// Sets both passwords on each entry it enumerates, changing the caller's objects. It
        /// returns false only when no private key is available or the key import or loop throws; a
        /// failure on one field leaves that field null without failing the call.
        /// </summary>
        private bool DecryptPasswords(IEnumerable<SnmpV3Configuration> snmpV3ConfigurationList)
        {
            string rsaKey = sppIdentity.SecureKey?.PrivateRsaKey;
            if (string.IsNullOrEmpty(rsaKey))
            {
                Logger.LogWarning("[SnmpConfigurationsManager.DecryptPasswords] SecurePullPrint private key not found. Skip decryption.");
                return false;
            }
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // The private key is held as RSA key XML; a malformed value throws here, and
                    // the whole set is rejected.
                    rsa.FromXmlString(rsaKey);
                    foreach (var snmpV3Config in snmpV3ConfigurationList)
                    {
                        snmpV3Config.AuthenticationPassword = RsaDecryptNoThrow(rsa, snmpV3Config.AuthenticationPassword);
                        snmpV3Config.PrivacyPassword = RsaDecryptNoThrow(rsa, snmpV3Config.PrivacyPassword);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("[SnmpConfigurationsManager.DecryptPasswords] Exception: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Rules are checked in order and only the first failure is reported; the null check comes
        /// first so that later rules can read fields. Example: privacy enabled with a 10-character
        /// password but authentication set to None passes both length rules and fails the last one,
        /// while a 7-character password on any enabled protocol fails a length rule.
        /// </summary>
        public static bool Validate(SnmpV3Configuration v3)
        {
            string error = null;
            if (v3 == null)
            {
                error = "Empty SnmpV3 configuration";
            }
            else if (IsProtocolEnabled(v3.AuthenticationProtocol) && (v3.AuthenticationPassword?.Length ?? 0) < 8)
            {
                error = "Invalid SnmpV3 authentication password";
            }
            else if (IsProtocolEnabled(v3.PrivacyProtocol) && (v3.PrivacyPassword?.Length ?? 0) < 8)
            {
                error = "Invalid SnmpV3 privacyProtocol password";
            }
            else if (IsProtocolEnabled(v3.PrivacyProtocol) && !IsProtocolEnabled(v3.AuthenticationProtocol))
            {
                error = "Invalid SnmpV3 security : privacy is on without authentication";
            }
            if (error == null)
            {
                Logger.Log($"[SnmpConfigurationsManager.Validate] {v3?.ConfigurationGuid} ({v3?.ConfigurationName}) validated.");
            }
            else
            {
                Logger.LogWarning($"[SnmpConfigurationsManager.Validate] {v3?.ConfigurationGuid} ({v3?.ConfigurationName}) validation error: {error}.");
            }
            return error == null;
        }
        /// <summary>
        /// Null, empty, or "None" in any letter case counts as disabled; any other value counts as
        /// enabled.
        /// </summary>
        private static bool IsProtocolEnabled(string protocol)
        {
            return !string.IsNullOrEmpty(protocol) && !string.Equals(protocol, "None", StringComparison.OrdinalIgnoreCase);
        }
        // When the string is less than 32 characters, we assume it is coming from our legacy key mechanism and not encrypted.
        // So, we return it as it is.
        public static string RsaDecryptNoThrow(RSACryptoServiceProvider rsa, string base64)
        {
            if (base64 == null || base64.Length < 32)
            {
                return base64;
            }
            try
            {
                var buf = Convert.FromBase64String(base64);
                // Decoded layout: two little-endian length bytes, then an RSA-encrypted block of
                // that length, then AES ciphertext. Example: first bytes 0x00 0x01 give keyLen
                // 256, so bytes 2 to 257 are RSA-decrypted into the AES key and everything from
                // byte 258 on is AES-decrypted.
                int keyLen = buf[0] + (buf[1] << 8);
                // A length of 0 means that everything after the two length bytes is itself the
                // RSA-encrypted text, with no AES layer.
                byte[] payloadData = new byte[keyLen > 0 ? keyLen : buf.Length - 2];
                Buffer.BlockCopy(buf, 2, payloadData, 0, payloadData.Length);

                // false selects PKCS#1 v1.5 padding rather than OAEP.
                var symmetricKey = rsa.Decrypt(payloadData, false);
                if (keyLen == 0)
                {
                    return Encoding.UTF8.GetString(rsa.Decrypt(payloadData, false));
                }
                using (AesCryptoServiceProvider aesCrypto = new AesCryptoServiceProvider())
                using (var decryption = aesCrypto.CreateDecryptor(symmetricKey, new byte[aesCrypto.BlockSize / 8]))
                {
                    var cleartext = decryption.TransformFinalBlock(buf, 2 + keyLen, buf.Length - 2 - keyLen);
                    return Encoding.UTF8.GetString(cleartext);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[SnmpConfigurationsManager.RsaDecryptNoThrow] Exception: {0}", ex.Message);
                // A null result fails the length rule in Validate when that protocol is enabled,
                // so the entry is dropped.
                return null;
            }
        }
    }
}
