/*
 * Converts one value to another; both input and output are untyped objects.
 */
using System;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDataItemConverter
    {
        object  Convert(object value);
    }
}
