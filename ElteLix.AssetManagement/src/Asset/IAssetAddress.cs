/*
 * Minimal address shape with a read-only IP address and a read-only hostname.
 */
using System.Net;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetAddress
    {
        IPAddress IPAddress { get; }
        string Hostname { get; }
    }
}
