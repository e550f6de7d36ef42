/*
 * Wraps one SNMP credential set, either a V1 community or a V3 user configuration, tagged with its
 * version code. The public constructors build it from a community string, a V1 or V3 object, or an
 * XML element in the shape that ToXml writes. The private constructor stores the version and both
 * slots. Name, ToString and Equals delegate to whichever slot is filled. The static helpers turn
 * community strings into SnmpProtocolConfigurations lists for use as defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Configuration;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public class SnmpProtocolConfiguration : ISnmpProtocolConfiguration
    {
        public static string ElementName = "SnmpProtocolConfiguration";
        /// <summary>
        /// Attribute that holds the SnmpVersion as an integer, which the XElement constructor reads
        /// back with Convert.ToInt32.
        /// </summary>
        private static string VersionCodeName = "VersionCode";

        public SnmpProtocolConfiguration(IV3SnmpProtocolConfiguration v3Configuration)
            : this(SnmpVersion.V3, null, v3Configuration)
        {
            // A null V3 object is rejected, so a V3-tagged instance built here carries V3 settings
            // and a null V1 slot.
            if (v3Configuration == null)
            {
                throw new InvalidOperationException("SnmpProtocolConfigurtion constructor. v3Configuration must be not null.");
            }
        }

        public SnmpProtocolConfiguration(IV1SnmpProtocolConfiguration v1Configuration)
            : this(SnmpVersion.V1, v1Configuration, null)
        {
            if (v1Configuration == null)
            {
                throw new InvalidOperationException("SnmpProtocolConfigurtion constructor. v1Configuration must be not null.");
            }
        }

        /// <summary>
        /// Shorthand for a V1 configuration that holds only the given community string.
        /// </summary>
        public SnmpProtocolConfiguration(string community)
            : this(new V1SnmpProtocolConfiguration(community))
        {
        }

        public SnmpProtocolConfiguration(XElement element)
        {
            // The version attribute must exist and parse as an integer: a missing attribute raises
            // NullReferenceException from .Value, and non-numeric text raises FormatException.
            VersionCode = (SnmpVersion)Convert.ToInt32(element.Attribute(VersionCodeName).Value);

            // Only V1 and V3 are accepted, and any other number, V2 included, falls to the default
            // branch and throws.
            switch (VersionCode)
            {
                case SnmpVersion.V1:
                    // The child element is found by the V1 class's element name and parsed there,
                    // and the V3 slot is cleared so that Configuration picks V1.
                    var v1Element = element.Element(V1SnmpProtocolConfiguration.ElementName);
                    V1SnmpProtocolConfiguration = new V1SnmpProtocolConfiguration(v1Element);
                    V3SnmpProtocolConfiguration = null;
                    break;
                case SnmpVersion.V3:
                    V1SnmpProtocolConfiguration = null;
                    var v3Element = element.Element(V3SnmpProtocolConfiguration.ElementName);
                    V3SnmpProtocolConfiguration = new V3SnmpProtocolConfiguration(v3Element);
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        private SnmpProtocolConfiguration(
            SnmpVersion version,
            IV1SnmpProtocolConfiguration v1Configuration,
            IV3SnmpProtocolConfiguration v3Configuration)
        {
            VersionCode = version;
            V1SnmpProtocolConfiguration = v1Configuration;
            V3SnmpProtocolConfiguration = v3Configuration;
        }

        public string Name { get { return Configuration.Name; } }

        public IV1SnmpProtocolConfiguration V1SnmpProtocolConfiguration { get; protected set; }

        public IV3SnmpProtocolConfiguration V3SnmpProtocolConfiguration { get; protected set; }

        public SnmpVersion VersionCode { get; protected set; }

        protected ICommonConfigurationProperties Configuration
        {
            get
            {
                // Prefers the V1 slot whenever it is set and otherwise returns the V3 slot, so
                // Name is the community for V1 and the configured Name for V3.
                ICommonConfigurationProperties current = V1SnmpProtocolConfiguration == null
                    ? (ICommonConfigurationProperties)V3SnmpProtocolConfiguration
                    : V1SnmpProtocolConfiguration;
                return current;
            }
        }

        public bool Equals(ICommonConfigurationProperties other)
        {
            var compare = other as SnmpProtocolConfiguration;
            // A bare V1SnmpProtocolConfiguration or V3SnmpProtocolConfiguration never equals this
            // wrapper, even when its settings match.
            if (compare == null)
            {
                return false;
            }

            // Equal only when the versions match and each slot is either null on both sides or
            // equal by its own Equals: the same community for V1, or all seven fields for V3.
            return VersionCode == compare.VersionCode
                   && (V1SnmpProtocolConfiguration == null
                       ? compare.V1SnmpProtocolConfiguration == null
                       : V1SnmpProtocolConfiguration.Equals(compare.V1SnmpProtocolConfiguration))
                   && (V3SnmpProtocolConfiguration == null
                       ? compare.V3SnmpProtocolConfiguration == null
                       : V3SnmpProtocolConfiguration.Equals(compare.V3SnmpProtocolConfiguration));
        }

        public override string ToString()
        {
            return Configuration.ToString();
        }

        public XElement ToXml()
        {
            var result = new XElement(ElementName);
            // The version is written as its integer value so the XElement constructor can cast it
            // back, and only a filled slot adds a child element.
            result.Add(new XAttribute(VersionCodeName, (int)VersionCode));
            if (V1SnmpProtocolConfiguration != null)
            {
                result.Add(V1SnmpProtocolConfiguration.ToXml());
            }
            if (V3SnmpProtocolConfiguration != null)
            {
                result.Add(V3SnmpProtocolConfiguration.ToXml());
            }

            return result;
        }

        /// <summary>
        /// Creates a basic configuration with V1 for each supplied community.
        /// </summary>
        public static ISnmpProtocolConfigurations CommunityListToConfigurations(IEnumerable<string> communities)
        {
            // Each community becomes its own V1 entry, in input order. An empty sequence gives an
            // empty list, which the SnmpProtocolConfigurations constructor replaces with the
            // default community.
            return new SnmpProtocolConfigurations(
                communities.Select(community => 
                new SnmpProtocolConfiguration(community)).Cast<ISnmpProtocolConfiguration>().ToList());
        }

        /// <summary>
        /// Creates a basic SnmpProtocolConfiguration variable.
        /// </summary>
        public static ISnmpProtocolConfiguration GetConfigurationFromCommunity(string community)
        {
            return new SnmpProtocolConfiguration(community);
        }

        /// <summary>
        /// Creates a basic Configurations block.
        /// </summary>
        internal static ISnmpProtocolConfigurations GetConfigurationsFromCommunity(string community)
        {
            return CommunityListToConfigurations(new[] 
                {community});
        }

        /// <summary>
        /// Create the default list of configurations.
        /// </summary>
        public static ISnmpProtocolConfigurations DefaultCommunityConfigurations()
        {
            // The single entry is the default community. Because this list has one item, the
            // SnmpProtocolConfigurations constructor keeps it and does not loop back here.
            return CommunityListToConfigurations(new[] 
                {
                    AssetManagementConfiguration.DefaultSnmpCommunity
                });
        }
    }
}
