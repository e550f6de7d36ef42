/*
 * Moves SNMP octet strings to and from XML attributes as Base64 text, optionally AES-encrypted
 * under one process-wide Key and IV, and builds Get and GetNext requests from a protocol
 * configuration. Each switch sends SnmpVersion.V1 to the community-string path and every other
 * value to V3SnmpProtocolConfiguration, together with the endpoint and discovery report.
 * ShouldRetryQuery lets a caller resend a non-V1 query whose reply reports that the request fell
 * outside the agent's time window.
 */
using ElteLix.AssetManagement.Library.ExtensionMethods;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    internal static class SnmpProtocolConfigurationExtensions
    {
        #region Public Methods

        public static string ToString(this IList<ISnmpProtocolConfiguration> configurations)
        {
            // Joins each configuration's ToString with Environment.NewLine. An empty list gives an
            // empty string, and a null list throws ArgumentNullException from Select.
            return string.Join(Environment.NewLine, configurations.Select(c => c.ToString()));
        }

        #endregion Public Methods

        #region Private methods

        #region Cryptographic Helper methods

        /// <summary>
        /// Both arrays are 16 bytes: a 128-bit AES key and one AES block of IV. Changing either one
        /// makes every previously written encrypted attribute unreadable.
        /// </summary>
        private static readonly byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private static readonly byte[] IV = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                         0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Returns a new provider on each call, and the caller must dispose it, as Encrypt and
        /// Decrypt do with using.
        /// </summary>
        private static Aes MakeAes()
        {
            AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
            aes.IV = SnmpProtocolConfigurationExtensions.IV;
            aes.Key = SnmpProtocolConfigurationExtensions.Key;

            return aes;
        }

        private static string Encrypt(byte[] clearText)
        {
            using (Aes aes = MakeAes())
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                // The output is the input padded up to whole 16-byte blocks: 20 clear bytes give
                // 32, which Base64 turns into 44 characters.
                byte[] encrypted = transform.TransformFinalBlock(clearText, 0, clearText.Length);
                string encoded = Convert.ToBase64String(encrypted);

                return encoded;
            }
        }

        private static byte[] Decrypt(string cypherText)
        {
            // Text that is not Base64 throws FormatException here.
            byte[] buffer = Convert.FromBase64String(cypherText);

            using (Aes aes = MakeAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // The padding is removed, so the result has the same length as the bytes that were
                // passed to Encrypt.
                byte[] result = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);

                return result;
            }
        }

        #endregion Cryptographic Helper methods

        public static OctetString StringToOctetString(this XElement element, string attributeName)
        {
            // The attribute text is taken literally, unlike ToOctetString, which Base64-decodes
            // it.
            return new OctetString(element.Attribute(attributeName).Value);
        }

        public static OctetString ToOctetString(this XElement element, string attributeName)
        {
            // A missing attribute makes Attribute return null, so reading Value throws
            // NullReferenceException.
            byte[] base64Decoded = Convert.FromBase64String(element.Attribute(attributeName).Value);
            return new OctetString(base64Decoded);
        }

        public static XAttribute ToAttribute(this OctetString octet, string attributeName)
        {
            // Base64 keeps arbitrary octets, including non-text bytes, readable in XML, and
            // ToOctetString reverses it.
            string base64Encoded = Convert.ToBase64String(octet.GetRaw());

            return new XAttribute(attributeName, base64Encoded);
        }

        public static XAttribute ToEncryptedAttribute(this OctetString octet, string attributeName)
        {
            // The stored value is Base64 of the ciphertext, and DecryptAttribute reverses it.
            string base64Encoded = Encrypt(octet.GetRaw());

            return new XAttribute(attributeName, base64Encoded);
        }

        public static OctetString DecryptAttribute(this XElement element, string attributeName)
        {
            byte[] base64Decoded = Decrypt(element.Attribute(attributeName).Value);

            return new OctetString(base64Decoded);
        }

        internal static ISnmpMessage CreateGetRequestMessage(this ISnmpProtocolConfiguration snmpConfig,
            IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables)
        {
            // SnmpVersion.V1 builds the request here, and any other value falls through to
            // default.
            switch (snmpConfig.VersionCode)
            {
                case SnmpVersion.V1:
                    {
                        // Each request gets a fresh message id, and the community string becomes
                        // the request's community. The endpoint and discoveryData are unused on
                        // this path.
                        ISnmpMessage message = new GetRequestMessage(Messenger.GetNextMessageId(), VersionCode.V1,
                            new OctetString(snmpConfig.V1SnmpProtocolConfiguration.Community), variables);
                        return message;
                    }
                default:
                    {
                        // The V3 builder receives the endpoint and the discovery report along with
                        // the V3 settings.
                        return V3SnmpProtocolConfiguration.CreateGetRequestMessage(snmpConfig.V3SnmpProtocolConfiguration, endpoint, discoveryData, variables);
                    }
            }
        }

        internal static ISnmpMessage CreateGetNextRequestMessage(this ISnmpProtocolConfiguration snmpConfig,
            IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables)
        {
            // Follows the same split as CreateGetRequestMessage but makes a GetNext request, which
            // asks for the variables that follow the given OIDs.
            switch (snmpConfig.VersionCode)
            {
                case SnmpVersion.V1:
                    {
                        ISnmpMessage message = new GetNextRequestMessage(Messenger.GetNextMessageId(), VersionCode.V1,
                            new OctetString(snmpConfig.V1SnmpProtocolConfiguration.Community), variables);
                        return message;
                    }
                default:
                    {
                        return V3SnmpProtocolConfiguration.CreateGetNextRequestMessage(snmpConfig.V3SnmpProtocolConfiguration, endpoint, discoveryData, variables);
                    }
            }
        }

        internal static bool ShouldRetryQuery(this ISnmpProtocolConfiguration snmpConfig, IList<Variable> result)
        {
            switch (snmpConfig.VersionCode)
            {
                case SnmpVersion.V1:
                    // V1 has no time-window report, so a V1 reply never triggers a retry.
                    return false;
                default:
                    // An empty result makes FirstOrDefault return null, so the comparison is false
                    // and no retry follows.
                    return result.FirstOrDefault()?.Id == Messenger.UsmNotInTimeWindows;
            }
        }


        #endregion Private methods
    }
}
