/*
 * Holds the agent's SNMPv3 credential sets as a process-wide singleton, cached in an XML file
 * under the common app-data directory. The constructor loads the local encrypted key of a
 * SecurePullPrintIdentity and the last cache. RefreshSettings asks the configuration service for
 * newer data and RSA-decrypts its passwords with the key matching each entry's password version.
 * The new data is adopted and saved only if decryption succeeds; otherwise the previous set is
 * kept. Readers get only entries that pair AES128 privacy with SHA1-160 authentication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Text;
using ElteLix.Library.Data;
using ElteLix.Library.Diagnostics;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Registration;
using ElteLix.Utilities;

namespace ElteLix.PrintAgent
{
    public sealed class SnmpConfigurationsManager
    {
        /// <summary>
        /// Runs once from the static field initializer, so an exception while loading the identity
        /// key surfaces as a TypeInitializationException on first use; the cache load never throws.
        /// </summary>
        private SnmpConfigurationsManager()
        {
            sppIdentity = new SecurePullPrintIdentity();
            sppIdentity.LoadLocalEncryptedSecureKey();

            // force load from last, or if none is found, fall back to an instance
            // rather than having the default instance also being the fall-back.
            configurations = LoadConfigurationsFromFileNoThrow() ?? new TimeStampedSnmpV3Configurations();

        }
        static readonly SnmpConfigurationsManager instance = new SnmpConfigurationsManager();

        public static SnmpConfigurationsManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Requests the latest SNMPv3 configurations and caches them locally.
        /// </summary>
        public void RefreshSettings()
        {
            // GetLatest returns either the new set with decrypted passwords or the existing set
            // itself, so configurations never becomes null.
            var latest = GetLatest(configurations);
            configurations = latest;
            // The cache is rewritten even when GetLatest kept the existing set.
            SaveConfigurationsToFileNoThrow(latest);
            latest.DoAllOrDefault(Dump);
        }

        static void SaveConfigurationsToFileNoThrow(TimeStampedSnmpV3Configurations configurations)
        {
            try
            {
                // Serializes with the runtime type, TimeStampedSnmpV3Configurations, which matches
                // the loader's serializer; File.Create truncates any earlier cache.
                var XmlSerializer = new DataContractSerializer(configurations.GetType());
                using (var output = File.Create(SnmpConfigurationsCacheFilename))
                    XmlSerializer.WriteObject(output, configurations);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "Failed to save snmp configurations to local file - {0}");
            }
        }

        static TimeStampedSnmpV3Configurations LoadConfigurationsFromFileNoThrow()
        {
            try
            {
                var XmlSerializer = new DataContractSerializer(typeof(TimeStampedSnmpV3Configurations));
                // Any failure, such as no file on first start or malformed XML, is logged and
                // yields null.
                using (var reader = new StreamReader(SnmpConfigurationsCacheFilename))
                    return (TimeStampedSnmpV3Configurations)XmlSerializer.ReadObject(reader.BaseStream);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "Failed to load snmp configurations previously saved to local file - {0}");
            }

            return null;
        }

        private static string SnmpConfigurationsCacheFilename
        {
            get
            {
                return EvritroPaths.evritroCommonAppDataDirectoryPath + "SnmpConfigurations.xml";
            }
        }

        private static void Dump(TimeStampedSnmpV3Configurations configurations)
        {
            var snmpV3ConfigurationList = configurations.SnmpV3ConfigurationList;
            if (snmpV3ConfigurationList == null)
                return;
            var dumped = snmpV3ConfigurationList.Select(x => new
            {
                x.SnmpV3AuthProtocol,
                x.SnmpV3PrivProtocol
            });

            Logger.Instance.LogDebug("latest snmp configuration {0}", dumped);
        }

        TimeStampedSnmpV3Configurations GetLatest(TimeStampedSnmpV3Configurations existingCache)
        {
            TimeStampedSnmpV3Configurations refreshConfiguration = MpsConfigurationService.GetSNMPV3Configurations(existingCache);

            // A null response or a failed decrypt keeps existingCache, so the refreshed object is
            // adopted only when every entry with a password decrypted.
            var newConfig = (refreshConfiguration != null) && this.DecryptPasswords(refreshConfiguration.SnmpV3ConfigurationList) ? refreshConfiguration : existingCache;
            return newConfig;
        }

        /// <summary>
        /// Decrypts the SNMPv3 passwords of the configurations in place
        /// </summary>
        private bool DecryptPasswords(IEnumerable<SnmpV3Configuration> snmpV3ConfigurationList)
        {
            if (snmpV3ConfigurationList != null)
            {
                // Entries without either password are skipped; the others are overwritten in
                // place, and a list abandoned at a later failing entry is discarded by GetLatest.
                foreach (var snmpV3Configuration in snmpV3ConfigurationList.Where(x => !string.IsNullOrEmpty(x.SnmpV3PrivPassword) || !string.IsNullOrEmpty(x.SnmpV3AuthPassword)))
                {
                    var version = snmpV3Configuration.PasswordVersion;
                    string rsaDecryptedAuthPassword;
                    string rsaDecryptedPrivPassword;
                    RSACryptoServiceProvider privateKey;
                    // A blank version or the default version uses the key from
                    // GetAzureServicePrivateKey; any other version names the identity key to use.
                    if (string.IsNullOrWhiteSpace(version) || string.Equals(Const.SNMPV3.DefaultPasswordVersion, version))
                    {
                        privateKey = sppIdentity.GetAzureServicePrivateKey();
                    }
                    else
                    {
                        privateKey = sppIdentity.GetPrivateKeyForIdentity(version);
                    }

                    rsaDecryptedAuthPassword = RsaDecryptNoThrow(privateKey, snmpV3Configuration.SnmpV3AuthPassword);
                    rsaDecryptedPrivPassword = RsaDecryptNoThrow(privateKey, snmpV3Configuration.SnmpV3PrivPassword);
                    // Fails only when both passwords come back empty; if just one decrypts, the
                    // other is stored as null.
                    if (string.IsNullOrWhiteSpace(rsaDecryptedAuthPassword) && string.IsNullOrWhiteSpace(rsaDecryptedPrivPassword))
                    {
                        // if one of the cert is expired/ revoked we would be unable to decrypt.
                        return false;
                    }

                    snmpV3Configuration.SnmpV3AuthPassword = rsaDecryptedAuthPassword;
                    snmpV3Configuration.SnmpV3PrivPassword = rsaDecryptedPrivPassword;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that the configuration uses only enabled protocols
        /// </summary>
        public static bool Validate(SnmpV3Configuration v3)
        {
            if (!IsProtocolEnabled(v3.SnmpV3AuthProtocol) || !IsProtocolEnabled(v3.SnmpV3PrivProtocol))
            {
                //  AES128/MD5 FIPS-Enabled 
                Logger.Instance.LogWarning("Please import SnmpV3 configurations (credentials) into your device!.");
                return false;
            }

            return true;
        }

        private static bool IsProtocolEnabled(string protocol)
        {
            // Any protocol name starting with the MD5 constant counts as disabled, while null
            // counts as enabled, so Validate fails only on MD5.
            if (protocol != null && protocol.StartsWith(Const.SNMPV3.Md5AuthProtocol))
                return false;

            return true;
        }

        /// <summary>
        /// Adds the modification time to the serialized data; the data-contract namespace must
        /// match the cached file for it to load.
        /// </summary>
        [DataContract(Namespace = "http://www.evritro.com/Beacon")]
        class TimeStampedSnmpV3Configurations : SnmpV3Configurations
        {
            [DataMember]
            public DateTime LastModifiedTimeUtc { get; set; }
        }

        public static string RsaDecryptNoThrow(RSACryptoServiceProvider rsa, string base64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(base64))
                    return null;
                // Passing true selects OAEP padding; any failure, including a null key, is logged
                // and returns null, as a blank input does.
                return Encoding.UTF8.GetString(rsa.Decrypt(base64.Base64Decode(), true));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogExceptionWarning(ex, "Failed to RSA decrypt - {0}");
                return null;
            }
        }

        volatile int refreshInProgress;

        public System.Nullable<DateTime> ConfigrationsUpdatedTime
        {
            get
            {
                // Returns the current set's timestamp, which is the default DateTime when the set
                // came from the empty fallback instance.
                return configurations.LastModifiedTimeUtc;
            }
        }

        public IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList
        {
            get
            {
                if (configurations != null)
                {
                    ConfigrationsUpdatedTime.LogInformation("snmp v3 last refreshed at UTC");
                    // The filter is deferred, so entries are tested each time the result is
                    // enumerated; only exact AES128 plus SHA1-160 pairs pass.
                    if(configurations.SnmpV3ConfigurationList != null)
                        return configurations.SnmpV3ConfigurationList.Where(x => (x.SnmpV3PrivProtocol == "AES128" && x.SnmpV3AuthProtocol == "SHA1-160"));
                }
                return null;
            }
        }

        SnmpConfigurationsManager.TimeStampedSnmpV3Configurations configurations;

        SecurePullPrintIdentity sppIdentity;
    }
}
