/*
 * Holds the settings for an SNMPv3 user: name, context, read user, and the authentication and
 * privacy protocols with their pass phrases. It round-trips through XML, writing the pass phrases
 * with ToEncryptedAttribute and reading them back with DecryptAttribute. The static helpers map
 * protocol names to SharpSnmpLib providers and build V3 Get and GetNext requests from a
 * configuration, a discovery report and the variables to query.
 */
using System;
using System.Net;
using System.Xml.Linq;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.BouncyCastle;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ElteLix.AssetManagement.Library.Configuration;

namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// OptionsSnmp V3 Protocol configuration.
    /// </summary>
    public class V3SnmpProtocolConfiguration : IV3SnmpProtocolConfiguration
    {
        public const string ElementName = "V3SnmpProtocolConfiguration";
        private const string NameName = "Name";
        private const string ContextName = "Context";
        private const string ReadUserName = "ReadUser";
        private const string AuthenticationProtocolName = "AuthenticationProtocol";
        private const string AuthenticationPasswordName = "AuthenticationPassword";
        private const string PrivacyProtocolName = "PrivacyProtocol";
        private const string PrivacyPasswordName = "PrivacyPassword";

        /// <summary>
        /// Name is read as plain text, protocols through StringToOctetString and pass phrases
        /// through DecryptAttribute, mirroring ToXml; a missing Name attribute raises
        /// NullReferenceException.
        /// </summary>
        public V3SnmpProtocolConfiguration(XElement element)
            : this(element.Attribute(NameName).Value,
                   ((OctetString)element.ToOctetString(ContextName)).ToString(),
                  ((OctetString)element.ToOctetString(ReadUserName)).ToString(),
                  ((OctetString)element.StringToOctetString(AuthenticationProtocolName)).ToString(),
                  ((OctetString)element.DecryptAttribute(AuthenticationPasswordName)).ToString(),
                  ((OctetString)element.StringToOctetString(PrivacyProtocolName)).ToString(),
                  ((OctetString)element.DecryptAttribute(PrivacyPasswordName)).ToString())
        {
        }

        public V3SnmpProtocolConfiguration(
            string name,
            string context,
            string readUser,
            string authenticationProtocol,
            string authenticationPassword,
            string privacyProtocol,
            string privacyPassword)
        {
            Name = name;
            Context = context;
            ReadUser = readUser;
            AuthenticationProtocol = authenticationProtocol;
            // The password arguments are stored as AuthenticationPhrase and PrivacyPhrase.
            AuthenticationPhrase = authenticationPassword;
            PrivacyProtocol = privacyProtocol;
            PrivacyPhrase = privacyPassword;
        }

        public string Name { get; protected set; }

        public string Context { get; protected set; }

        public string ReadUser { get; protected set; }

        public string AuthenticationProtocol { get; protected set; }

        public string AuthenticationPhrase { get; protected set; }

        public string PrivacyProtocol { get; protected set; }

        public string PrivacyPhrase { get; protected set; }

        /// <summary>
        /// Matches the protocol name case-insensitively. Null, empty or None gives the
        /// no-authentication default, MD5 and SHA build keyed providers from the phrase, and any
        /// other name, such as SHA256, throws ArgumentException.
        /// </summary>
        internal static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
        {
            if (string.IsNullOrEmpty(authentication)||
                string.Equals(authentication, "None", StringComparison.OrdinalIgnoreCase))
            {
                return DefaultAuthenticationProvider.Instance;
            }

            if (string.Compare(authentication, "MD5", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return new MD5AuthenticationProvider(new OctetString(phrase));
            }

            if (string.Compare(authentication, "SHA", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return new SHA1AuthenticationProvider(new OctetString(phrase));
            }

            throw new ArgumentException("Unknown method '" + authentication + "'", "authentication");
        }

        internal static IPrivacyProvider GetPrivacyProviderByName(IAuthenticationProvider authProvider, string privacy, string phrase)
        {
            // Every privacy provider wraps the authentication provider. None or empty means no
            // encryption, DES and AES encrypt with the phrase through BouncyCastle, and unknown
            // names throw.
            if (string.IsNullOrEmpty(privacy) || string.Equals(privacy, "None", StringComparison.OrdinalIgnoreCase))
            {
                return new DefaultPrivacyProvider(authProvider);
            }

            if (string.Compare(privacy, "DES", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return new BouncyCastleDESPrivacyProvider(new OctetString(phrase), authProvider);
            }

            if (string.Compare(privacy, "AES", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return new BouncyCastleAESPrivacyProvider(new OctetString(phrase), authProvider);
            }

            throw new ArgumentException("Unknown method '" + privacy + "'", "privacy");
        }

        internal static IPrivacyProvider GetPrivacyProvider(IV3SnmpProtocolConfiguration v3)
        {
            // Authentication is resolved first because the privacy provider is built around it;
            // for example, MD5 with DES gives a DES provider that wraps an MD5 provider.
            return GetPrivacyProviderByName(
                GetAuthenticationProviderByName(
                    v3.AuthenticationProtocol, 
                    v3.AuthenticationPhrase), 
                    v3.PrivacyProtocol, 
                    v3.PrivacyPhrase);
        }

        public IPrivacyProvider GetPrivacyProvider()
        {
            return GetPrivacyProvider(this);
        }

        internal static ISnmpMessage CreateGetRequestMessage(IV3SnmpProtocolConfiguration v3Config, IPEndPoint endpoint, ReportMessage discoveryData, System.Collections.Generic.IList<Variable> variables)
        {
            // The message ID and request ID each take the next value from Messenger. A null
            // context becomes an empty OctetString, the maximum message size is 32767, and the
            // discovery report supplies the agent's engine data.
            return new GetRequestMessage(
                VersionCode.V3, 
                Messenger.GetNextMessageId(),
                Messenger.GetNextMessageId(), 
                new OctetString(v3Config.ReadUser),
                new OctetString(v3Config.Context ?? ""), 
                variables, 
                GetPrivacyProvider(v3Config), 
                32767,
                discoveryData);
        }

        internal static ISnmpMessage CreateGetNextRequestMessage(IV3SnmpProtocolConfiguration v3Config, IPEndPoint endpoint, ReportMessage discoveryData, System.Collections.Generic.IList<Variable> variables)
        {
            // Built the same way as the Get request, but produces a GetNext request that walks
            // onward from the given variables.
            return new GetNextRequestMessage(
                VersionCode.V3,
                Messenger.GetNextMessageId(),
                Messenger.GetNextMessageId(),
                new OctetString(v3Config.ReadUser),
                new OctetString(v3Config.Context ?? ""),
                variables,
                GetPrivacyProvider(v3Config),
                32767,
                discoveryData);
        }

        public bool Equals(ICommonConfigurationProperties other)
        {
            var compare = other as IV3SnmpProtocolConfiguration;
            if (compare == null)
            {
                return false;
            }

            // All seven fields must match by ordinal comparison, pass phrases included, and any
            // IV3SnmpProtocolConfiguration implementation can compare equal.
            return Name == compare.Name
                   && AuthenticationPhrase == compare.AuthenticationPhrase
                   && AuthenticationProtocol == compare.AuthenticationProtocol
                   && Context == compare.Context
                   && PrivacyProtocol == compare.PrivacyProtocol
                   && PrivacyPhrase == compare.PrivacyPhrase
                   && ReadUser == compare.ReadUser;
        }

        public override string ToString()
        {
            // Pass phrases are shown as asterisks so that the text can be logged without them.
            return string.Format("Name:'{0}'  Context: '{1}', ReadUser: '{2}', AuthenticationProtocol: '{3}', AuthenticationPassPhrase: '{4}', PrivacyProtocol: '{5}', PrivacyPassPhrase: '{6}'", Name, Context, ReadUser, AuthenticationProtocol, "******", PrivacyProtocol, "******");
        }
        
        public XElement ToXml()
        {
            var result = new XElement(ElementName);
            result.Add(new XAttribute(NameName, Name));
            result.Add(new OctetString(Context).ToAttribute(ContextName));
            result.Add(new OctetString(ReadUser).ToAttribute(ReadUserName));

            // Protocols are written as plain attributes and pass phrases as encrypted ones,
            // matching the readers in the XElement constructor.
            result.Add(new XAttribute(AuthenticationProtocolName, AuthenticationProtocol.ToString()));
            result.Add(new OctetString(AuthenticationPhrase).ToEncryptedAttribute(AuthenticationPasswordName));

            result.Add(new XAttribute(PrivacyProtocolName, PrivacyProtocol.ToString()));
            result.Add(new OctetString(PrivacyPhrase).ToEncryptedAttribute(PrivacyPasswordName));

            return result;
        }
    }
}
