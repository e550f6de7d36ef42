/*
 * Keeps an asset's named values in a case-insensitive dictionary and offers raw reads, typed
 * reads, enumeration and removal. Typed reads go through ConvertValue: GetValue throws when the
 * key is missing or the conversion fails, while GetValueOrDefault returns the type's default
 * instead. The same dictionary is the variable store of the expression evaluator through the
 * explicit IVariableProperty members: the getter turns values into bool, number or text operands,
 * and the setter writes operand values back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    /// The collected values of an asset, keyed by name (case-insensitive). Reading a key that is
    /// not present gives null. Empty hands out a new, empty instance each time, so callers can
    /// fill what they get.
    /// </summary>
    [Serializable]
    public class AssetData : IMutableAssetData
    {
        /// <summary>
        /// OrdinalIgnoreCase makes "Name" and "NAME" the same entry.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public AssetData()
        {
        }

        public AssetData(IDictionary<string, object> values)
            : this()
        {
            if (values != null)
            {
                foreach (var item in values)
                {
                    // Written through the indexer, so of two source keys differing only in case
                    // the later one wins.
                    this.values[item.Key] = item.Value;
                }
            }
        }

        public AssetData(IAssetData assetData)
            : this()
        {
            if (assetData != null)
            {
                foreach (var item in assetData)
                {
                    values[item.Key] = item.Value;
                }
            }
        }

        public static AssetData Empty
        {
            get { return new AssetData(); }
        }

        public object this[string key]
        {
            get
            {
                object value;
                // A missing key and a stored null both read as null; HasValueFor tells them apart.
                return values.TryGetValue(key, out value) ? value : null;
            }
            set { values[key] = value; }
        }

        public IList<string> Keys
        {
            // A copy, so changing the data does not affect a list already handed out.
            get { return values.Keys.ToList(); }
        }

        public bool HasValueFor(string key)
        {
            // A null key gives false instead of throwing.
            return key != null && values.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return values.TryGetValue(key, out value);
        }

        public T GetValue<T>(string key)
        {
            object value;
            if (!values.TryGetValue(key, out value))
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "No asset data for '{0}'", key));
            // A stored null comes back as the default of a non-nullable value type, through
            // ConvertValue.
            return (T)ConvertValue(value, typeof(T));
        }

        public T GetValueOrDefault<T>(string key)
        {
            object value;
            // DBNull counts as missing, like null.
            if (key == null || !values.TryGetValue(key, out value) || value == null || value == DBNull.Value)
                return default(T);
            try
            {
                return (T)ConvertValue(value, typeof(T));
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Converts a stored value to the asked type: enums from numbers or names, IConvertible
        /// values through Convert, anything to string through ToString.
        /// </summary>
        internal static object ConvertValue(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            // A value already of the asked type is returned unchanged.
            if (type.IsInstanceOfType(value))
                return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target.IsEnum)
            {
                var text = value as string;
                // Text made only of digits and minus signs is a number: "2" becomes the member
                // with value 2, while "Red" is parsed by name ignoring case. An empty string also
                // passes the All test and fails in ToInt64 with a FormatException.
                return text != null && !text.All(c => char.IsDigit(c) || c == '-')
                    ? Enum.Parse(target, text, true)
                    : Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (value is IConvertible)
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "Cannot convert {0} to {1}", value.GetType(), type));
        }

        public void Clear()
        {
            values.Clear();
        }

        public void Remove(string key)
        {
            values.Remove(key);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumerates a snapshot, so the data can change during the loop.
            return values.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region IVariableProperty: expression variables are asset data values

        Func<string, Operand> IVariableProperty.Getter
        {
            get
            {
                return name =>
                {
                    object value;
                    // An unknown variable throws instead of yielding a default.
                    if (!values.TryGetValue(name, out value))
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unknown variable '{0}'", name));
                    // Checked first because bool is also IConvertible and would otherwise become 1
                    // or 0.
                    if (value is bool)
                        return new Operand((bool)value);
                    // Enums and numeric values become doubles, e.g. int 3 gives 3.0; strings,
                    // DateTime and char fall through and become text.
                    if (value is Enum || (value is IConvertible && !(value is string) && !(value is DateTime) && !(value is char)))
                        return new Operand(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    // A stored null becomes an empty string.
                    return new Operand(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                };
            }
        }

        Action<string, Operand> IVariableProperty.Setter
        {
            // A null operand stores null under the name.
            get { return (name, operand) => values[name] = operand == null ? null : operand.Value; }
        }

        #endregion

        public override string ToString()
        {
            // Null values print as nothing after the equals sign, e.g. "a=1, b=".
            return string.Join(", ", values.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }
    }
}
