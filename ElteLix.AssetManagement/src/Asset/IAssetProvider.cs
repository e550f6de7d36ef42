using System.Collections.Generic;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    /// The assets a discovery, status ping or collection works through.
    /// </summary>
    public interface IAssetProvider : IEnumerable<IAsset>
    {
    }
}
