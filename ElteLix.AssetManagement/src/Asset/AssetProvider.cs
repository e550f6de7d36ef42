using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    /// An asset provider over a fixed list of assets (or a single one).
    /// </summary>
    public class AssetProvider : IAssetProvider
    {
        private readonly IList<IAsset> assets;

        public AssetProvider(IAsset asset)
            : this(new[] { asset })
        {
        }

        public AssetProvider(IEnumerable<IAsset> assets)
        {
            this.assets = assets.ToList();
        }

        public IEnumerator<IAsset> GetEnumerator()
        {
            return assets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
