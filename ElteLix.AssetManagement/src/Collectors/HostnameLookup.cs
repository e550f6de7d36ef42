/*
 * Resolves an asset's IP address to a hostname by reverse lookup and returns a new asset data set.
 * That set holds only the "Asset.Hostname" key, or nothing when no hostname is resolved. Collect
 * takes settings from the passed configuration and falls back to the default configuration when
 * needed. It does no work when the address is IPAddress.None, when earlier collectors already
 * supplied a hostname, or when hostname lookup is disabled. A successful lookup is logged. While
 * profile debugging is on, it is also reported as an "InstructionProcessed" event whose UID is
 * this instance's hash code, the same value the XML documentation emits as its Key.
 */
using System.Net;
using System.Xml.Linq;

using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Networking;
using ElteLix.AssetManagement.Snmp;

namespace ElteLix.AssetManagement.Collectors
{
    public sealed class HostnameLookup : AbstractAssetDataCollector, IXmlDocumentation
    {
        /// <summary>
        /// Performs a hostname lookup based on the IP Address of the attached <see cref="IAsset" />.
        /// </summary>
        /// <param name="asset">The attached asset to collect data for.</param>
        /// <param name="assetData">The collected data for this asset using other custom data collectors.</param>
        /// <param name="configuration">The configuration to use when querying for data.</param>
        /// <returns>
        /// The collected asset data.
        /// </returns>
        public override IMutableAssetData Collect(IAsset asset, IAssetData assetData, IAssetManagementConfiguration configuration)
        {
            // The result starts empty and is never merged with assetData, so it holds only what
            // this collector found.
            var data = new AssetData();
            configuration = configuration ?? AssetManagementConfiguration.Default;
            // A configuration whose CollectionSettings is null gets the default collection
            // settings, so it behaves like the default configuration here.
            var collectionSettings = configuration.CollectionSettings ?? AssetManagementConfiguration.Default.CollectionSettings;

            // asset and assetData are dereferenced without checks, so both must be non-null. A
            // null IPAddress does not equal IPAddress.None and passes this test.
            if (!IPAddress.None.Equals(asset.IPAddress) && !assetData.HasValueFor("Asset.Hostname"))
            {
                if (!collectionSettings.DisableHostnameLookup)
                {
                    // False for an IPv6 link-local address and also for a null address, since null
                    // == false is false; only other addresses request address resolve.
                    var useAddressResolve = asset.IPAddress?.IsIPv6LinkLocal == false;
                    string hostname;
                    if (NetworkHelper.TryResolveIPAddressToHostname(asset.IPAddress, useAddressResolve, out hostname))
                    {
                        Logger.LogVerbose("[HostnameLookup] (Collect) The IP address '{0}' successfully resolved to the hostname '{1}'.", asset.IPAddress, hostname);
                        data["Asset.Hostname"] = hostname;
                        if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                        {
                            SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("HostnameLookup", GetHashCode().ToString()));
                        }

                    }
                }
                else
                {
                    Logger.LogVerbose("[HostnameLookup] (Collect) Hostname lookup is disabled.");
                }
            }

            return data;
        }

        
        XElement IXmlDocumentation.XmlDocumentation
        {
            get
            {
                // The nested XmlDocumentationAdd calls append Key, Name and Comment, in that
                // order, to the "HostnameLookup" element built innermost.
                return XmlDocumentationExtensions.XmlDocumentationAdd(
                        XmlDocumentationExtensions.XmlDocumentationAdd(
                            XmlDocumentationExtensions.XmlDocumentationAdd(
                                        XmlDocumentationExtensions.XmlDocumentationElement("HostnameLookup"),
                                        new XElement("Key", this.GetHashCode().ToString())
                                ),
                                new XElement("Name", this.Name)
                            ),
                    new XElement("Comment", "Using the IP Address that is associated with an asset execute a reverse DNS query to find the hostname, the DNS query is only performed if the hostname value does not already exist in the assets data dictionary.")
                );
            }
        }
    }
}
