/*
 * Converts SNMP octet strings to and from XML attributes, either as plain Base64 text or as
 * AES-encrypted Base64 text, and builds SNMP Get and GetNext requests from a protocol
 * configuration. Encrypt and Decrypt both get their cipher from MakeAes, so text written by
 * ToEncryptedAttribute can be read back by DecryptAttribute only while Key and IV stay the same.
 * Version 1 requests are built here from the community string, and every other version is passed
 * to V3SnmpProtocolConfiguration with the endpoint and discovery report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace ElteLix.AssetManagement.Library.Snmp
{
   static class SnmpProtocolConfigurationExtensions
    {
        /// <summary>
        /// Key and IV are fixed for the process, so the same clear bytes always encrypt to the same
        /// Base64 text.
        /// </summary>
        private static readonly byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] IV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Creates a new AES(Advanced Encryption Standard) object using the specified key and IV
        /// </summary>
        /// <returns></returns>
        static Aes MakeAes()
        {
            // A new provider is made for each call, and the provider's default mode and padding
            // (CBC, PKCS7) apply.
            return new AesCryptoServiceProvider { IV = IV, Key = Key };
        }

        /// <summary>
        /// Encrypts the byte array argument using AesCryptoServiceProvider()
        /// </summary>
        /// <param name="clearText">data to be encrypted</param>
        /// <returns></returns>
        static String Encrypt(byte[] clearText)
        {
            using (var aes = MakeAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                // PKCS7 padding rounds the output up to whole 16-byte blocks: 5 bytes give 16, 16
                // bytes give 32, and an empty array gives 16.
                var transformFinalBlock = encryptor.TransformFinalBlock(clearText, 0, clearText.Length);
                return Convert.ToBase64String(transformFinalBlock);
            }
        }

        /// <summary>
        /// Decrypts the string argument using AesCryptoServiceProvider()
        /// </summary>
        /// <param name="cypherText">Aes encrypted string</param>
        /// <returns></returns>
        static byte[] Decrypt(String cypherText)
        {
            // Text that is not valid Base64 throws FormatException before any decryption starts.
            byte[] base64EncryptedText = Convert.FromBase64String(cypherText);
            using (var aes = MakeAes())
            using (var decryptor = aes.CreateDecryptor())
            {
                // Strips the padding that Encrypt added, so the returned array has the original
                // length.
                return decryptor.TransformFinalBlock(base64EncryptedText, 0, base64EncryptedText.Length);
            }
        }

        #region Extensions

        public static string ToString(this IList<ISnmpProtocolConfiguration> configurations)
        {
            // An empty list gives an empty string.
            return string.Join(Environment.NewLine, configurations.Select(c => c.ToString()));
        }

        public static OctetString StringToOctetString(this XElement element, string attributeName)
        {
            // Uses the attribute text as it stands, without Base64 decoding. A missing attribute
            // makes Attribute return null, and reading Value then throws NullReferenceException.
            return new OctetString(element.Attribute(attributeName).Value);
        }

        public static OctetString ToOctetString(this XElement element, string attributeName)
        {
            // Reverses ToAttribute: the text "AQID" gives the octets 1, 2, 3.
            return new OctetString(Convert.FromBase64String(element.Attribute(attributeName).Value));
        }

        public static XAttribute ToAttribute(this OctetString octet, string attributeName)
        {
            // GetRaw keeps binary octets intact through the XML: octets 1, 2, 3 become "AQID".
            var value = Convert.ToBase64String(octet.GetRaw());
            return new XAttribute(attributeName, value);
        }

        public static XAttribute ToEncryptedAttribute(this OctetString octet, string attributeName)
        {
            var value = Encrypt(octet.GetRaw());
            return new XAttribute(attributeName, value);
        }

        public static OctetString DecryptAttribute(this XElement element, string attributeName)
        {
            // Can only read text written by ToEncryptedAttribute under the same Key and IV.
            return new OctetString(Decrypt(element.Attribute(attributeName).Value));
        }

        #endregion
        internal static ISnmpMessage CreateGetRequestMessage(this ISnmpProtocolConfiguration snmpConfig, IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables)
        {
            // Any version other than V1, not only V3, takes this path.
            if( snmpConfig.VersionCode != VersionCode.V1)
				return V3SnmpProtocolConfiguration.CreateGetRequestMessage(snmpConfig.V3SnmpProtocolConfiguration, endpoint, discoveryData, variables);
			
			// Each request gets a fresh id from Messenger.GetNextMessageId. The endpoint and
			// discoveryData are not used for V1.
			ISnmpMessage request = new GetRequestMessage(Messenger.GetNextMessageId(), VersionCode.V1, new OctetString(snmpConfig.V1SnmpProtocolConfiguration.Community), variables);
            return request;
        }

        internal static ISnmpMessage CreateGetNextRequestMessage(this ISnmpProtocolConfiguration snmpConfig, IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables)
        {
            if( snmpConfig.VersionCode != VersionCode.V1)
				return V3SnmpProtocolConfiguration.CreateGetNextRequestMessage(snmpConfig.V3SnmpProtocolConfiguration, endpoint, discoveryData, variables);
			
			ISnmpMessage request = new GetNextRequestMessage(Messenger.GetNextMessageId(), VersionCode.V1, new OctetString(snmpConfig.V1SnmpProtocolConfiguration.Community), variables);
            return request;
        }

		/// <summary>
		/// True only for a non-V1 configuration whose first returned variable has the OID
		/// Messenger.UsmNotInTimeWindows. An empty result gives false, because FirstOrDefault
		/// returns null and the comparison fails.
		/// </summary>
		internal static bool ShouldRetryQuery(this ISnmpProtocolConfiguration snmpConfig, IList<Variable> result)
		{
			return snmpConfig.VersionCode != VersionCode.V1
			    && result.FirstOrDefault()?.Id == Messenger.UsmNotInTimeWindows;
		}

    }  // End SnmpProtocolConfigurationExtensions
}  // End Namespace
