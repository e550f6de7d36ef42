/*
 * Holds SNMP access settings and the helpers that use them to send requests.
 * SnmpProtocolConfiguration wraps a v1 community setting or a v3 user setting, chosen by
 * VersionCode, and round-trips through XML: the version is stored as an integer attribute and the
 * inner settings element is nested inside. SnmpProtocolConfigurations keeps a list of these, falls
 * back to the default community when given none, and orders them so that a previously successful
 * entry comes first. V3 settings turn protocol names into SharpSnmpLib authentication and privacy
 * providers when GET and GET-NEXT messages are built. UdpSocketPool lends out one UDP socket per
 * endpoint, takes it back after use, and closes sockets that stay idle too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.Snmp
{
	/// <summary>Configuration file and method for accessing SNMP functionality</summary>

	public class SnmpProtocolConfiguration : ISnmpProtocolConfiguration
	{
		/// <summary>
		/// Tag of the wrapper element that ToXml writes; the v1 or v3 element is nested inside it.
		/// </summary>
		public static string ElementName = "SnmpProtocolConfiguration";
		/// <summary>
		/// Attribute that holds the SnmpVersion as its integer value, as written by ToXml and
		/// parsed by the XElement constructor.
		/// </summary>
		static string VersionCodeName = "VersionCode";

		/// <summary>
		/// The chained private constructor runs first, so the fields are already assigned when this
		/// null check throws InvalidOperationException.
		/// </summary>
		public SnmpProtocolConfiguration(IV3SnmpProtocolConfiguration v3Configuration) : this(SnmpVersion.V3, null, v3Configuration)
		{
			if (null == v3Configuration)
				throw new InvalidOperationException($"SnmpProtocolConfiguration constructor. v3Configuration must be not null.");
		}
		public SnmpProtocolConfiguration(IV1SnmpProtocolConfiguration v1Configuration) : this(SnmpVersion.V1, v1Configuration, null)
		{
			if (null == v1Configuration)
				throw new InvalidOperationException($"SnmpProtocolConfiguration constructor. v1Configuration must be not null.");
		}
		/// <summary>
		/// A bare community string always produces a v1 wrapper, through the v1-settings
		/// constructor and its null check.
		/// </summary>
		public SnmpProtocolConfiguration(string community) : this(new V1SnmpProtocolConfiguration(community))
		{
		}


		/// <summary>
		/// Reads the version attribute and then only the matching child element; the other settings
		/// slot is explicitly left null.
		/// </summary>
		public SnmpProtocolConfiguration(XElement element)
		{
			// A missing attribute throws on .Value, and non-numeric text makes Convert.ToInt32
			// throw before any settings are read.
			VersionCode = (SnmpVersion)Convert.ToInt32(element.Attribute(VersionCodeName).Value);

			switch (VersionCode)
			{
				case SnmpVersion.V1:
					XElement v1 = element.Element(global::ElteLix.AssetManagement.Library.Snmp.V1SnmpProtocolConfiguration.ElementName);
					V1SnmpProtocolConfiguration = new V1SnmpProtocolConfiguration(v1);
					V3SnmpProtocolConfiguration = null;
					break;

				case SnmpVersion.V3:
					V1SnmpProtocolConfiguration = null;
					XElement v3 = element.Element(global::ElteLix.AssetManagement.Library.Snmp.V3SnmpProtocolConfiguration.ElementName);
					V3SnmpProtocolConfiguration = new V3SnmpProtocolConfiguration(v3);
					break;

				// Any version other than V1 or V3 is rejected, so an instance built from XML
				// always holds exactly one non-null settings object.
				default:
					throw new ArgumentException();
			}
		}

		/// <summary>
		/// Stores its arguments without validation; the public constructors add the null checks.
		/// </summary>
		private SnmpProtocolConfiguration(SnmpVersion version, IV1SnmpProtocolConfiguration v1Configuration, IV3SnmpProtocolConfiguration v3Configuration)
		{
			VersionCode = version;

			V1SnmpProtocolConfiguration = v1Configuration;

			V3SnmpProtocolConfiguration = v3Configuration;
		}

		#region ISnmpProtocolConfiguration
		/// <summary>
		/// For v1 this is the community string, and for v3 it is the configured Name, through the
		/// Configuration selector.
		/// </summary>
		public string Name
		{
			get { return Configuration.Name; }
		}

		public IV1SnmpProtocolConfiguration V1SnmpProtocolConfiguration { get; protected set; }
		public IV3SnmpProtocolConfiguration V3SnmpProtocolConfiguration { get; protected set; }
		public SnmpVersion VersionCode { get; protected set; }
		#endregion

		/// <summary>
		/// Prefers the v1 settings and falls back to v3; it is null only if both slots are null.
		/// </summary>
		protected ICommonConfigurationProperties Configuration
		{
			get
			{
				if (null == V1SnmpProtocolConfiguration)
					return V3SnmpProtocolConfiguration;

				return V1SnmpProtocolConfiguration;
			}
		}

		#region IEquatable<SnmpProtocolConfiguration>

		/// <summary>
		/// Matches only another SnmpProtocolConfiguration with the same version and pairwise-equal
		/// settings; any other ICommonConfigurationProperties implementation compares unequal.
		/// </summary>
		public bool Equals(ICommonConfigurationProperties other)
		{
			if (!(other is SnmpProtocolConfiguration that))
				return false;

			return this.VersionCode == that.VersionCode && ConfigurationEquals(V1SnmpProtocolConfiguration, that.V1SnmpProtocolConfiguration) && ConfigurationEquals(V3SnmpProtocolConfiguration, that.V3SnmpProtocolConfiguration);
		}

		/// <summary>
		/// Two nulls count as equal, a null on the left matches only a null, and otherwise the left
		/// side's own Equals decides.
		/// </summary>
		private static bool ConfigurationEquals(ICommonConfigurationProperties left, ICommonConfigurationProperties right)
		{
			if (null == left)
				return null == right;

			return left.Equals(right);
		}

		#endregion

		public override string ToString()
		{
			return Configuration.ToString();
		}

		/// <summary>
		/// Writes only the non-null settings slots, so the output mirrors what the XElement
		/// constructor expects for the stored version.
		/// </summary>
		public XElement ToXml()
		{
			XElement element = new XElement(ElementName);
			element.Add(new XAttribute(VersionCodeName, (int)VersionCode));

			if (null != V1SnmpProtocolConfiguration)
				element.Add(V1SnmpProtocolConfiguration.ToXml());

			if (null != V3SnmpProtocolConfiguration)
				element.Add(V3SnmpProtocolConfiguration.ToXml());

			return element;
		}

		#region Statics
		/// <summary>
		/// Each community becomes a separate v1 configuration. An empty sequence yields an empty
		/// list, which the collection constructor replaces with the default community list.
		/// </summary>
		public static ISnmpProtocolConfigurations CommunityListToConfigurations(IEnumerable<string> communities)
		{
			return new SnmpProtocolConfigurations(communities.Select<string, ISnmpProtocolConfiguration>(community => new SnmpProtocolConfiguration(community)).ToList());
		}

		public static ISnmpProtocolConfiguration GetConfigurationFromCommunity(string community)
		{
			return new SnmpProtocolConfiguration(community);
		}

		internal static ISnmpProtocolConfigurations GetConfigurationsFromCommunity(string community)
		{
			return SnmpProtocolConfiguration.CommunityListToConfigurations(new[] { community });
		}

		/// <summary>
		/// Passes a one-element array, so the collection constructor's empty-list fallback never
		/// recurses back into this method.
		/// </summary>
		public static ISnmpProtocolConfigurations DefaultCommunityConfigurations()
		{
			return SnmpProtocolConfiguration.CommunityListToConfigurations(new[] { global::ElteLix.AssetManagement.Configuration.AssetManagementConfiguration.DefaultSnmpCommunity });
		}
		#endregion
	}

	/// <summary>Configuration file and method to access SNMPV1 functionality</summary>

	public class V1SnmpProtocolConfiguration : IV1SnmpProtocolConfiguration
	{
		public const string ElementName = "V1SnmpProtocolConfiguration";

		private const string CommunityName = "Community";

		/// <summary>
		/// Reads the community through ToOctetString, the counterpart of the ToAttribute call in
		/// ToXml, so the two must stay paired.
		/// </summary>
		public V1SnmpProtocolConfiguration(XElement element) : this(element.ToOctetString(CommunityName).ToString())
		{
		}

		internal V1SnmpProtocolConfiguration(OctetString community)
		{
			Community = community.ToString();
		}

		public V1SnmpProtocolConfiguration(string community)
		{
			this.Community = community;
		}

		#region ISnmpProtocolConfiguration
		public string Name
		{
			get { return Community.ToString(); }
		}

		public string Community { get; protected set; }
		#endregion

		/// <summary>
		/// An empty community prints as &lt;&lt;Unknown&gt;&gt; instead of an empty value.
		/// </summary>
		public override string ToString()
		{
			return $"Community: {(string.IsNullOrEmpty(Community.ToString()) ? "<<Unknown>>" : Community.ToString())}";
		}

		public XElement ToXml()
		{
			XElement element = new XElement(ElementName);
			element.Add(new OctetString(Community).ToAttribute(CommunityName));
			return element;
		}

		/// <summary>
		/// Compares the community with ordinal, case-sensitive string equality. TryGet, by
		/// contrast, matches names without regard to case.
		/// </summary>
		public bool Equals(ICommonConfigurationProperties other)
		{
			if (!(other is IV1SnmpProtocolConfiguration that))
				return false;

			if (this.Community != that.Community)
				return false;
			return true;
		}
	}

	/// <summary>Configuration file and method to access SNMPV3 functionality</summary>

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
		/// Both password attributes are read through DecryptAttribute, the counterpart of
		/// ToEncryptedAttribute in ToXml. Protocol names go through StringToOctetString, while
		/// context and user go through ToOctetString.
		/// </summary>
		public V3SnmpProtocolConfiguration(XElement element)
			: this(
			element.Attribute(NameName).Value,
			element.ToOctetString(ContextName).ToString(),
			element.ToOctetString(ReadUserName).ToString(),
			element.StringToOctetString(AuthenticationProtocolName).ToString(),
			element.DecryptAttribute(AuthenticationPasswordName).ToString(),
			element.StringToOctetString(PrivacyProtocolName).ToString(),
			element.DecryptAttribute(PrivacyPasswordName).ToString()
			)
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
			this.Name = name;
			this.Context = context;
			this.ReadUser = readUser;
			this.AuthenticationProtocol = authenticationProtocol;
			this.AuthenticationPhrase = authenticationPassword;
			this.PrivacyProtocol = privacyProtocol;
			this.PrivacyPhrase = privacyPassword;
		}

		#region ISnmpProtocolConfiguration
		public string Name { get; protected set; }
		public string Context { get; protected set; }
		public string ReadUser { get; protected set; }
		public string AuthenticationProtocol { get; protected set; }
		public string AuthenticationPhrase { get; protected set; }
		public string PrivacyProtocol { get; protected set; }
		public string PrivacyPhrase { get; protected set; }

		/// <summary>
		/// A null, empty or "None" name (any case) means no authentication. Other names are
		/// upper-cased before matching, so "sha256" selects SHA256.
		/// </summary>
		internal static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase, bool throwOnUnknownName = false)
		{
			if (String.IsNullOrEmpty(authentication) ||
				String.Equals(authentication, "None", StringComparison.OrdinalIgnoreCase))
				return DefaultAuthenticationProvider.Instance;

			switch (authentication.ToUpperInvariant())
			{
				case "MD5":
					return new Lextm.SharpSnmpLib.BouncyCastle.BouncyCastleMD5AuthenticationProvider(new OctetString(phrase));
				case "SHA":
					return new Lextm.SharpSnmpLib.BouncyCastle.BouncyCastleSHA1AuthenticationProvider(new OctetString(phrase));
				case "SHA256":
					return new SHA256AuthenticationProvider(new OctetString(phrase));
				case "SHA384":
					return new SHA384AuthenticationProvider(new OctetString(phrase));
				case "SHA512":
					return new SHA512AuthenticationProvider(new OctetString(phrase));
				// With throwOnUnknownName false, which is the default, an unknown name falls
				// through, is logged, and yields the no-authentication provider.
				default:
					if (throwOnUnknownName)
						throw new NotSupportedException("Unsupported authentication method '" + authentication + "'");
					break;
			}

			Logger.LogError("[V3SnmpProtocolConfiguration] Unsupported authentication method '" + authentication + "'");
			return DefaultAuthenticationProvider.Instance;
		}

		/// <summary>
		/// The privacy provider wraps the given authentication provider, so the same phrase
		/// handling and name rules apply: null, empty or "None" means no encryption, and an unknown
		/// name is logged and falls back unless throwOnUnknownName is set.
		/// </summary>
		internal static IPrivacyProvider GetPrivacyProviderByName(IAuthenticationProvider authProvider, string privacy, string phrase, bool throwOnUnknownName = false)
		{
			if (String.IsNullOrEmpty(privacy) ||
				String.Equals(privacy, "None", StringComparison.OrdinalIgnoreCase))
				return new DefaultPrivacyProvider(authProvider);

			switch (privacy.ToUpperInvariant())
			{
				case "DES":
					return new Lextm.SharpSnmpLib.BouncyCastle.BouncyCastleDESPrivacyProvider(new OctetString(phrase), authProvider);
				case "AES":
					return new Lextm.SharpSnmpLib.BouncyCastle.BouncyCastleAESPrivacyProvider(new OctetString(phrase), authProvider);
				case "AES192":
					return new Lextm.SharpSnmpLib.BouncyCastle.BouncyCastleAES192PrivacyProvider(new OctetString(phrase), authProvider);
				case "AES256":
					return new Lextm.SharpSnmpLib.BouncyCastle.BouncyCastleAES256PrivacyProvider(new OctetString(phrase), authProvider);
				default:
					if (throwOnUnknownName)
						throw new NotSupportedException("Unsupported privacy method '" + privacy + "'");
					break;
			}

			Logger.LogError("[V3SnmpProtocolConfiguration] Unsupported privacy method '" + privacy + "'");
			return new DefaultPrivacyProvider(authProvider);
		}

		/// <summary>
		/// Chains the two lookups with the non-throwing defaults, so misspelled protocol names
		/// degrade to no authentication or no privacy and only leave a log entry.
		/// </summary>
		internal static IPrivacyProvider GetPrivacyProvider(IV3SnmpProtocolConfiguration v3)
		{ 
			return GetPrivacyProviderByName(GetAuthenticationProviderByName(v3.AuthenticationProtocol, v3.AuthenticationPhrase), v3.PrivacyProtocol, v3.PrivacyPhrase);
		}

		public IPrivacyProvider GetPrivacyProvider()
		{
			return GetPrivacyProvider(this);
		}
		#endregion

		/// <summary>
		/// Both the message id and the request id come from Messenger.GetNextMessageId, so they are
		/// two separate numbers. A null context is sent as an empty string, and 32767 is passed in
		/// the library's maximum-message-size position.
		/// </summary>
		internal static ISnmpMessage CreateGetRequestMessage(IV3SnmpProtocolConfiguration v3Config, System.Net.IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables)
		{
			return new GetRequestMessage(VersionCode.V3,
										 Messenger.GetNextMessageId(),
										 Messenger.GetNextMessageId(),
										 new OctetString(v3Config.ReadUser),
										 new OctetString(v3Config.Context ?? ""),
										 variables,
										 GetPrivacyProvider(v3Config),
										 32767,
										 discoveryData);
		}

		/// <summary>
		/// Built exactly like the GET request, except that it produces a GET-NEXT message for
		/// walking tables.
		/// </summary>
		internal static ISnmpMessage CreateGetNextRequestMessage(IV3SnmpProtocolConfiguration v3Config, System.Net.IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables)
		{
			return new GetNextRequestMessage(VersionCode.V3,
											 Messenger.GetNextMessageId(),
											 Messenger.GetNextMessageId(),
											 new OctetString(v3Config.ReadUser),
											 new OctetString(v3Config.Context ?? ""),
											 variables,
											 GetPrivacyProvider(v3Config),
											 32767,
											 discoveryData);
		}

		#region IEquatable<SnmpProtocolConfiguration>

		/// <summary>
		/// All seven fields must match under ordinal string comparison, including both pass
		/// phrases.
		/// </summary>
		public bool Equals(ICommonConfigurationProperties other)
		{
			if (!(other is IV3SnmpProtocolConfiguration that))
				return false;

			if (this.Name != that.Name ||
				this.AuthenticationPhrase != that.AuthenticationPhrase ||
				this.AuthenticationProtocol != that.AuthenticationProtocol ||
				this.Context != that.Context ||
				this.PrivacyProtocol != that.PrivacyProtocol ||
				this.PrivacyPhrase != that.PrivacyPhrase ||
				this.ReadUser != that.ReadUser
				)
				return false;

			return true;
		}

		#endregion

		/// <summary>
		/// Both pass phrases print as fixed asterisks whatever their actual value or length.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Name:'{0}'  Context: '{1}', ReadUser: '{2}', AuthenticationProtocol: '{3}', AuthenticationPassPhrase: '{4}', PrivacyProtocol: '{5}', PrivacyPassPhrase: '{6}'",
									Name,
									Context,
									ReadUser,
									AuthenticationProtocol,
									"******",
									PrivacyProtocol,
									"******");
		}

		/// <summary>
		/// The pass phrases are written through ToEncryptedAttribute, and the protocol names as
		/// plain attributes; a null Name or protocol throws here.
		/// </summary>
		public XElement ToXml()
		{
			XElement element = new XElement(ElementName);
			element.Add(new XAttribute(NameName, Name));
			element.Add(new OctetString(Context).ToAttribute(ContextName));
			element.Add(new OctetString(ReadUser).ToAttribute(ReadUserName));
			element.Add(new XAttribute(AuthenticationProtocolName, AuthenticationProtocol.ToString()));
			element.Add(new OctetString(AuthenticationPhrase).ToEncryptedAttribute(AuthenticationPasswordName));
			element.Add(new XAttribute(PrivacyProtocolName, PrivacyProtocol.ToString()));
			element.Add(new OctetString(PrivacyPhrase).ToEncryptedAttribute(PrivacyPasswordName));
			return element;
		}
	}

	/// <summary>Collection of configuration file for accessing SNMP functionality</summary>
	public class SnmpProtocolConfigurations : ISnmpProtocolConfigurations
	{
		public SnmpProtocolConfigurations(IList<ISnmpProtocolConfiguration> configurations)
		{

			// An empty list is replaced by the default community configuration, so Configurations
			// always has at least one entry when the constructor returns.
			this.Configurations = (0 == configurations.Count) ? SnmpProtocolConfiguration.DefaultCommunityConfigurations().Configurations : configurations;
		}

		#region ISnmpProtocolConfigurations
		public IList<ISnmpProtocolConfiguration> Configurations { get; }

		public bool HasV3Configs
		{
			get
			{
				return Configurations.Any(
					c => {
						return c.VersionCode == SnmpVersion.V3;
					});
			}
		}

		/// <summary>
		/// ToList makes a snapshot, so later changes to Configurations do not affect an already
		/// returned result.
		/// </summary>
		public IEnumerable<ISnmpProtocolConfiguration> V1Configurations
		{
			get
			{
				return Configurations.Where(
					c =>
					{
						return c.VersionCode == SnmpVersion.V1;
					}).ToList();
			}
		}
		#endregion

		/// <summary>
		/// Returns the successful configuration when there is one, and otherwise the supplied
		/// default, which may also be null.
		/// </summary>
		private ISnmpProtocolConfiguration CurrentConfiguration(ISnmpProtocolConfiguration SuppliedDefault, ISnmpProtocolConfiguration SuccessfulConfiguration)
		{
			if (null == SuccessfulConfiguration)
				return SuppliedDefault;
			return SuccessfulConfiguration;
		}

		public static ISnmpProtocolConfigurations GetConfigurationsFromCommunity(string community)
		{
			return SnmpProtocolConfiguration.GetConfigurationsFromCommunity(community);
		}

		public IEnumerable<ISnmpProtocolConfiguration> OrderedConfigurations(ISnmpProtocolConfiguration suppliedDefault = null, ISnmpProtocolConfiguration successfulConfiguration = null)
		{
			// The configuration that succeeded the last time is listed first
			var currentConfiguration = CurrentConfiguration(suppliedDefault, successfulConfiguration);

			// When a successful configuration is given, it is the only one yielded; the remaining
			// entries are not listed.
			if (null != successfulConfiguration)
			{
				yield return successfulConfiguration;
			}
			else if (null == currentConfiguration)
			{
				// With neither argument given, the stored list is yielded in its own order.
				foreach (var config in Configurations)
					yield return config;
			}
			else
			{
				yield return currentConfiguration;
				// The default goes first, and entries that are the same reference are skipped. An
				// equal but separate object would therefore appear twice.
				foreach (var config in Configurations)
				{
					if (config != currentConfiguration)
						yield return config;
				}
			}
		}

		/// <summary>
		/// Takes the first entry whose Name matches without regard to case. For v1 entries the Name
		/// is the community, so a community string can serve as the lookup key.
		/// </summary>
		public bool TryGet(string configurationName, out ISnmpProtocolConfiguration result)
		{
			result = Configurations.FirstOrDefault((ISnmpProtocolConfiguration c) =>
			{
				return string.Compare(c.Name, configurationName, true) == 0;
			});
			return result != null;
		}
	}

	/// <summary>
	/// Process-wide singleton that maps each endpoint to at most one idle UDP socket. A purge timer
	/// running every minute closes sockets left unused past the timeout.
	/// </summary>
	sealed class UdpSocketPool
	{
		private static UdpSocketPool instance = new UdpSocketPool();
		private System.Collections.Concurrent.ConcurrentDictionary<System.Net.IPEndPoint, TimestamppedSocket> udpSockets;
		private System.Threading.Timer purgeTimer;
		/// <summary>
		/// Two minutes. Combined with the one-minute timer period, an idle socket is closed roughly
		/// two to three minutes after it was returned.
		/// </summary>
		private const int purgeTimeoutInMilliseconds = 2 * 60 * 1000;

		private struct TimestamppedSocket
		{
			public int TickCount;
			public System.Net.Sockets.Socket Socket;
		}

		private UdpSocketPool()
		{
			var purgeInterval = TimeSpan.FromMinutes(1);
			this.udpSockets = new System.Collections.Concurrent.ConcurrentDictionary<System.Net.IPEndPoint, TimestamppedSocket>();
			this.purgeTimer = new System.Threading.Timer(PurgerTimerCallback, null, purgeInterval, purgeInterval);
		}

		public static UdpSocketPool Instance
		{
			get { return instance; }
		}

		public System.Net.Sockets.Socket GetSocket(System.Net.IPEndPoint target)
		{
			ArgumentValidator.ValidateArgumentNotNull("target", target);

			TimestamppedSocket timestamppedSocket;
			// TryRemove takes the socket out of the pool, so each pooled socket is handed to only
			// one caller until it is returned through PoolSocket.
			if (this.udpSockets.TryRemove(target, out timestamppedSocket))
				return timestamppedSocket.Socket;

			// With nothing pooled for this endpoint, a new datagram socket is created in the
			// endpoint's address family, with a TTL of 255.
			return new System.Net.Sockets.Socket(target.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp) { Ttl = 255 };
		}

		public void PoolSocket(System.Net.Sockets.Socket udpSocket, System.Net.IPEndPoint target)
		{
			ArgumentValidator.ValidateArgumentNotNull("udpSocket", udpSocket);
			ArgumentValidator.ValidateArgumentNotNull("target", target);
			if (udpSocket.ProtocolType != System.Net.Sockets.ProtocolType.Udp) throw new ArgumentException("Not a Udp socket");

			var timestamppedSocket = new TimestamppedSocket()
			{
				TickCount = Environment.TickCount,
				Socket = udpSocket
			};

			// If another socket is already pooled for the endpoint, that socket is closed and
			// replaced. Returning the same socket again only refreshes its timestamp.
			udpSockets.AddOrUpdate(target, timestamppedSocket, (key, value) =>
			{
				if (!object.ReferenceEquals(value.Socket, timestamppedSocket.Socket)) CloseSocketNoThrow(value.Socket);
				return timestamppedSocket;
			});
		}

		/// <summary>
		/// Snapshots the values before clearing, so the sockets are closed after the dictionary no
		/// longer hands them out.
		/// </summary>
		public void CloseAll()
		{
			var toClose = this.udpSockets.Values.ToList();
			this.udpSockets.Clear();
			toClose.ForEach(ts => CloseSocketNoThrow(ts.Socket));
		}

		private void PurgerTimerCallback(object state)
		{
			Logger.LogVerbose("[UdpSocketPool] (PurgerTimerCallback) checking pooled Udp sockets({0}) for purging...", this.udpSockets.Count);
			foreach (var kvp in this.udpSockets)
			{
				// Uses tick-count differences; for example, a socket stored at 1,000,000 ticks and
				// checked at 1,130,000 is 130,000 ms old, over the 120,000 ms limit, and is
				// closed. ConcurrentDictionary allows removal while it is being enumerated.
				if (Environment.TickCount - kvp.Value.TickCount > purgeTimeoutInMilliseconds)
				{
					TimestamppedSocket timestamppedSocket;
					if (this.udpSockets.TryRemove(kvp.Key, out timestamppedSocket)) CloseSocketNoThrow(timestamppedSocket.Socket);
				}
			}
		}

		/// <summary>
		/// Swallows every exception, including those from logging the local port, so cleanup paths
		/// never throw.
		/// </summary>
		public static void CloseSocketNoThrow(System.Net.Sockets.Socket socket)
		{
			try
			{
				Logger.LogVerbose("[UdpSocketPool] (CloseSocketNoThrow) Closing socket with client port '{0}'.", (socket.LocalEndPoint as System.Net.IPEndPoint)?.Port);
				socket.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs only when the singleton is finalized; it stops the timer and closes whatever is
		/// still pooled.
		/// </summary>
		~UdpSocketPool()
		{
			this.purgeTimer.Dispose();
			this.CloseAll();
		}
	}

	public static class VariableExtensions
	{
		/// <summary>
		/// Returns a new list without the NoSuchObject, NoSuchInstance and EndOfMibView markers, so
		/// only variables that carry real values remain.
		/// </summary>
		public static IList<Variable> UsableVariables(this IList<Variable> variables)
		{
			return variables.Where((variable) =>
			{
				return variable.Data.TypeCode != SnmpType.NoSuchObject &&
					   variable.Data.TypeCode != SnmpType.NoSuchInstance &&
					   variable.Data.TypeCode != SnmpType.EndOfMibView;
			}).ToList();
		}
	}

	/// <summary>Factory to create SnmpMessageReceiver</summary>

	public class SnmpMessageReceiverFactory : ISnmpMessageReceiverFactory
	{
		public SnmpMessageReceiverFactory()
		{
		}
		#region ISnmpMessageReceiverFactory
		/// <summary>
		/// Every call returns a new receiver; none is cached or shared.
		/// </summary>
		public ISnmpMessageReceiver CreateMessageReceiver()
		{
			return new SnmpMessageReceiver();
		}
		#endregion
	}
}
