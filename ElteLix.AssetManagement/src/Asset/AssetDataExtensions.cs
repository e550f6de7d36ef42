using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ElteLix.AssetManagement.Configuration;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    /// Combining and querying asset data: merge, add, a prefixed merge for expressions, and the
    /// table queries behind the Sum and First processing instructions.
    /// </summary>
    public static class AssetDataExtensions
    {
        /// <summary>
        /// Copies every value of source into target (later values replace earlier ones) and
        /// returns target, so calls chain. A null source changes nothing.
        /// </summary>
        public static IMutableAssetData Merge(this IMutableAssetData target, IAssetData source)
        {
            if (source != null)
            {
                foreach (var item in source.ToList())
                {
                    target[item.Key] = item.Value;
                }
            }
            return target;
        }

        public static IMutableAssetData AddValue(this IMutableAssetData target, string key, object value)
        {
            target[key] = value;
            return target;
        }

        /// <summary>
        /// A new asset data holding the values of assetData plus the values of other under
        /// prefix + key (e.g. "Collected.Asset.Model").
        /// </summary>
        public static IMutableAssetData MergeNew(this IAssetData assetData, IAssetData other, string prefix)
        {
            var result = new AssetData(assetData);
            if (other != null)
            {
                foreach (var item in other.ToList())
                {
                    result[prefix + item.Key] = item.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// SELECT SUM(value) FROM from WHERE expression: the sum of a column over the rows of the
        /// table held under "from" that match the DataTable filter expression (all rows when it is
        /// empty). Null when there is no such table or no row with a value.
        /// </summary>
        public static object AccumulateWhere(this IAssetData assetData, string from, string value, string expression)
        {
            var rows = SelectRows(assetData, from, expression);
            if (rows == null)
                return null;
            var values = rows.Where(row => row.Table.Columns.Contains(value) && row[value] != DBNull.Value && row[value] != null)
                             .Select(row => Convert.ToDouble(row[value], CultureInfo.InvariantCulture))
                             .ToList();
            return values.Count == 0 ? null : (object)values.Sum();
        }

        /// <summary>
        /// SELECT TOP 1 value FROM from WHERE expression; null when nothing matches.
        /// </summary>
        public static object FirstOrDefault(this IAssetData assetData, string from, string value, string expression)
        {
            var row = SelectRows(assetData, from, expression)?.FirstOrDefault();
            return row == null || !row.Table.Columns.Contains(value) ? null : row[value];
        }

        private static IEnumerable<DataRow> SelectRows(IAssetData assetData, string from, string expression)
        {
            var table = assetData[from] as DataTable;
            if (table == null)
                return null;
            return string.IsNullOrWhiteSpace(expression) ? table.Rows.Cast<DataRow>() : table.Select(expression);
        }

        /// <summary>
        /// Runs one collector for the asset with the data collected so far.
        /// </summary>
        public static IMutableAssetData Collect(this IAsset asset, IAssetDataCollector collector, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
        {
            return collector.Collect(asset, assetDataCollectedSoFar, configuration) ?? new AssetData();
        }
    }
}
