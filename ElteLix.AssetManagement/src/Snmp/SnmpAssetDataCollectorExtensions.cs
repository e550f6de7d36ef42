/*
 * Fluent registration helpers for SNMP collectors; every method returns the collector it was
 * called on, so calls can be chained. CollectObject overloads parse the dotted OID string into an
 * ObjectIdentifier and choose a converter: a TypeSnmpVariableConverter for a type argument, string
 * when none is given, or the supplied converter. Value overloads proceed only when
 * As<SnmpAssetDataValueCollector>() gives a non-null result, and Column overloads only when
 * As<SnmpAssetDataTableCollector>() does; otherwise they throw NotSupportedException. Display-hint
 * overloads wrap the hint in a TextualConventionVariableConverter before delegating.
 */
using System.Diagnostics.CodeAnalysis;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Snmp
{
    public static class SnmpAssetDataCollectorExtensions
    {
        /// <summary>
        /// The type argument only selects the converter that turns the returned SNMP variable into
        /// a T.
        /// </summary>
        public static ISnmpAssetDataCollector CollectObject<T>(this ISnmpAssetDataCollector collector, string key, string objectIdentifier, bool ignoreIfAlreadyCollected = false)
        {
            var converter = new TypeSnmpVariableConverter<T>();
            collector.CollectObject(key, new ObjectIdentifier(objectIdentifier), converter, ignoreIfAlreadyCollected);
            return collector;
        }

        /// <summary>
        /// Without a type argument the value is converted to string.
        /// </summary>
        public static ISnmpAssetDataCollector CollectObject(this ISnmpAssetDataCollector collector, string key, string objectIdentifier, bool ignoreIfAlreadyCollected = false)
        {
            collector.CollectObject<string>(key, objectIdentifier, ignoreIfAlreadyCollected);
            return collector;
        }

        public static ISnmpAssetDataCollector CollectObject(this ISnmpAssetDataCollector collector, string key, string objectIdentifier, ISnmpVariableConverter converter, bool ignoreIfAlreadyCollected = false)
        {
            collector.CollectObject(key, new ObjectIdentifier(objectIdentifier), converter, ignoreIfAlreadyCollected); 
            return collector;
        }

        /// <summary>
        /// Unlike CollectObject, the OID comes before the name here, and the name becomes the
        /// collection key.
        /// </summary>
        public static ISnmpAssetDataCollector Value<T>(this ISnmpAssetDataCollector collector, string objectIdentifier, string name, bool ignoreIfAlreadyCollected = false)
        {
            if (collector.As<SnmpAssetDataValueCollector>() != null)
            {
                collector.CollectObject<T>(name, objectIdentifier, ignoreIfAlreadyCollected);
                return collector;    
            }

            throw new System.NotSupportedException(string.Format("SNMP asset data collector of type {0} is not compatible with collecting single values.", collector.GetType().Name));
        }

        /// <summary>
        /// Defaults to string, so it still goes through the value-collector check in
        /// Value&lt;T&gt;.
        /// </summary>
        public static ISnmpAssetDataCollector Value(this ISnmpAssetDataCollector collector, string objectIdentifier, string name, bool ignoreIfAlreadyCollected = false)
        {
            collector.Value<string>(objectIdentifier, name, ignoreIfAlreadyCollected);
            return collector;
        }

        public static ISnmpAssetDataCollector Value(this ISnmpAssetDataCollector collector, string objectIdentifier, string name, ISnmpVariableConverter converter, bool ignoreIfAlreadyCollected = false)
        {
            if (collector.As<SnmpAssetDataValueCollector>() != null)
            {
                collector.CollectObject(name, objectIdentifier, converter, ignoreIfAlreadyCollected);
                return collector;
            }

            throw new System.NotSupportedException(string.Format("SNMP asset data collector of type {0} is not compatible with collecting single values.", collector.GetType().Name));
        }

        /// <summary>
        /// The display hint is applied through a TextualConventionVariableConverter, which makes
        /// this the same as passing that converter to the overload above.
        /// </summary>
        public static ISnmpAssetDataCollector Value(this ISnmpAssetDataCollector collector, string objectIdentifier, string name, string displayHint, bool ignoreIfAlreadyCollected = false)
        {
            return collector.Value(objectIdentifier, name, new TextualConventionVariableConverter(displayHint), ignoreIfAlreadyCollected);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
            MessageId = "Lextm.SharpSnmpLib.ObjectIdentifier.#ctor(System.String)", Justification = "no localizable")]
        public static ISnmpAssetDataCollector Column(this ISnmpAssetDataCollector collector, string columnIdentifier, string name, ISnmpVariableConverter converter)
        {
            var tableCollector = collector.As<SnmpAssetDataTableCollector>();

            if (tableCollector != null)
            {
                // Columns are always registered with ignoreIfAlreadyCollected false; the skip
                // decision for tables is made per table in the collector itself.
                collector.CollectObject(name, new ObjectIdentifier(string.Format("{0}.{1}", tableCollector.TableIdentifier, columnIdentifier)), converter, false);
                return collector;
            }
            
            throw new System.NotSupportedException(string.Format("SNMP asset data collector of type {0} does not allow columns to be defined for collection", collector.GetType().Name));
        }

        public static ISnmpAssetDataCollector Column(this ISnmpAssetDataCollector collector, string columnIdentifier, string name, string displayHint)
        {
            return collector.Column(columnIdentifier, name, new TextualConventionVariableConverter(displayHint));
        }

        /// <summary>
        /// The type argument chooses the column's converter, and through SnmpDataColumn also the
        /// DataColumn type.
        /// </summary>
        public static ISnmpAssetDataCollector Column<T>(this ISnmpAssetDataCollector collector, string columnIdentifier, string name)
        {
            return collector.Column(columnIdentifier, name, new TypeSnmpVariableConverter<T>());
        }

        public static ISnmpAssetDataCollector Column(this ISnmpAssetDataCollector collector, string columnIdentifier, string name)
        {
            return collector.Column<string>(columnIdentifier, name);
        }
    }
}
