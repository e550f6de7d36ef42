/*
 * Holds one V1 community string and converts it to and from an XML element with a Community
 * attribute. ToXml writes the attribute with ToAttribute, and the XElement constructor reads it
 * with ToOctetString. The community also serves as Name, and equality compares communities only.
 */
using System.Xml.Linq;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.Configuration;

namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// OptionsSnmp V1 Protocol configuration.
    /// </summary>
    public class V1SnmpProtocolConfiguration : IV1SnmpProtocolConfiguration
    {
        public const string ElementName = "V1SnmpProtocolConfiguration";
        private const string CommunityName = "Community";
        
        /// <summary>
        /// Reads the community attribute as an OctetString and passes it to the internal
        /// constructor, which stores it as text.
        /// </summary>
        public V1SnmpProtocolConfiguration(XElement element) : this((OctetString)element.ToOctetString(CommunityName))
        {
        }

        internal V1SnmpProtocolConfiguration(OctetString community)
        {
            Community = community.ToString();
        }

        public V1SnmpProtocolConfiguration(string community)
        {
            Community = community;
        }

        public override string ToString()
        {
            return string.Format("Community: {0}", string.IsNullOrEmpty(Community.ToString()) ? "<<Unknown>>" : Community.ToString());
        }

        public XElement ToXml()
        {
            var result = new XElement(ElementName);
            result.Add(new OctetString(Community).ToAttribute(CommunityName));
            return result;
        }

        public bool Equals(ICommonConfigurationProperties other)
        {
            var compare = other as IV1SnmpProtocolConfiguration;
            if (compare == null)
            {
                return false;
            }

            // Uses ordinal string comparison, so any IV1SnmpProtocolConfiguration with the same
            // community is equal, whatever its concrete type.
            return Community == compare.Community;
        }

        public string Name { get { return Community.ToString(); } }
        public string Community { get; protected set; }
    }
}
