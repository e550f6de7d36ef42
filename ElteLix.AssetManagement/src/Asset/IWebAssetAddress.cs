/*
 * Address variant that adds a URI to the base IP address and hostname.
 */
namespace ElteLix.AssetManagement.Asset
{
    public interface IWebAssetAddress : IAssetAddress
    {
        System.Uri    URI { get; }
    }
}
