/*
 * SNMP address carrying a community, a port, an endpoint and two protocol configurations, one
 * default and one successful. TryGetEndPoint reports whether an endpoint is available. AddTo
 * writes the address into mutable asset data.
 */
using System.Net;
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Asset
{
    public interface ISnmpAssetAddress : IAssetAddress
    {
        bool    TryGetEndPoint(out IPEndPoint endPoint);

        ISnmpProtocolConfiguration  DefaultSnmpProtocolConfiguration { get; set; }
        ISnmpProtocolConfiguration  SuccessfulSnmpProtocolConfiguration { get; set; }

        string        Community { get; set; }
        int           Port { get; }
        IPEndPoint    EndPoint { get; }

        void AddTo(IMutableAssetData assetData);
    }

}
