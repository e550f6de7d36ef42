/*
 * Read-only keyed view of collected asset data that enumerates as string-object pairs and is also
 * an IVariableProperty for the expression evaluator. Lookups come through the indexer, an
 * existence check, try-get and the typed getters.
 */
using System.Collections;
using System.Collections.Generic;
using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetData : IEnumerable<KeyValuePair<string,object>>, IVariableProperty
    {
        object this[string key] { get; }
        bool HasValueFor(string key);
        bool TryGetValue(string key, out object value);
        T GetValue<T>(string key);
        T GetValueOrDefault<T>(string key);

        IList<string> Keys { get; }
    }
}
