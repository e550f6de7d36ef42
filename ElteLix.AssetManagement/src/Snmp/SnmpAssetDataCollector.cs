using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Snmp
{
    /// <summary>
    /// [ABSTRACT]  Base abstraction for collecting specific variables from a SNMP asset.
    /// </summary>
    public abstract class SnmpAssetDataCollector : ISnmpAssetDataCollector
    {
        /// <summary>
        /// Pairs a query's variables with whether the protocol configuration that produced them
        /// counts as working, so RunQuery can stop at the first configuration that returned data.
        /// </summary>
        protected class QueryResult<T>
        {
            public QueryResult(T result, bool configurationSuccessful)
            {
                this.Data = result;
                this.ConfigurationSucessful = configurationSuccessful;
            }
            public bool ConfigurationSucessful { get; protected set; }
            public T Data { get; protected set; }
        }
        /// <summary>
        /// [ABSTRACT]  Gets the asset data from the specified <see cref="IAsset"/> object.
        /// </summary>
        /// <param name="asset">The <see cref="IAsset"/>.</param>
        /// <returns>A mutable collection of <see cref="IAssetData"/>.</returns>
        /// <remarks>
        /// Implements <see cref="IAssetDataCollector.Collect"/>.
        /// </remarks>
        public abstract IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration);

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpAssetDataCollector"/> class.
        /// </summary>
        protected SnmpAssetDataCollector()
        {
            ObjectsToCollect = new Dictionary<string, SnmpAgentDataObjectCollector>();
        }

        /// <summary>
        /// Adds an <see cref="ObjectIdentifier"/> to be collected during execution, using the default converter.
        /// </summary>
        /// <param name="key">The name of the asset data value to update with the collected object.</param>
        /// <param name="objectIdentifier">The <see cref="ObjectIdentifier"/> { OID } of the object to collect.</param>
        public void CollectObject(string key, ObjectIdentifier objectIdentifier)
        {
            CollectObject(key, objectIdentifier, DefaultSnmpVariableConverter.Instance);
        }

        /// <summary>
        /// Adds an <see cref="ObjectIdentifier"/> with a specified <see cref="ISnmpVariableConverter"/> to be collected during execution.
        /// </summary>
        /// <param name="key">The name of the asset data value to update with the collected object.</param>
        /// <param name="objectIdentifier">The <see cref="ObjectIdentifier"/> { OID } of the object to collect.</param>
        /// <param name="converter">The <see cref="ISnmpVariableConverter"/> to use when collecting and when merging the data into <see cref="IAssetData"/> collection.</param>
        /// <param name="ignoreIfAlreadyCollected">Flag indicating if this OID should be collected if already collected during execution of Fetch.</param>
        public void CollectObject(string key, ObjectIdentifier objectIdentifier, ISnmpVariableConverter converter, bool ignoreIfAlreadyCollected = false)
        {
            SnmpAgentDataObjectCollector objectCollector;

            // Calling again with the same key updates the existing entry in place, so each key
            // maps to exactly one OID, converter and flag, and the last call wins.
            if (!ObjectsToCollect.TryGetValue(key, out objectCollector))
            {
                objectCollector = new SnmpAgentDataObjectCollector()
                {
                    Name = key
                };

                ObjectsToCollect.Add(key, objectCollector);
            }

            objectCollector.ObjectIdenitfier = objectIdentifier;
            objectCollector.Converter = converter;
            objectCollector.IgnoreIfAlreadyCollected = ignoreIfAlreadyCollected;
        }

        /// <summary>
        /// Gets or sets the name of this SNMP Asset Data Collector for display purposes.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the dictionary of Object definitions to look for.
        /// </summary>
        /// <value>The objects that this object collector will get from the target agent(s).</value>
        protected IDictionary<string, SnmpAgentDataObjectCollector> ObjectsToCollect { get; private set; }

        /// <summary>
        /// Returns the converter, bound to the specified <see cref="IAssetData"/> if it is bindable.
        /// </summary>
        /// <param name="converter">The converter to use</param>
        /// <param name="assetData">The <see cref="IAssetData"/></param>
        /// <returns></returns>
        protected ISnmpVariableConverter BindConverter(ISnmpVariableConverter converter, IAssetData assetData)
        {
            // Only AssetDataContextSnmpVariableConverter gets bound to the collected data. Any
            // other converter, or a null assetData, is returned unchanged.
            var bindable = converter as AssetDataContextSnmpVariableConverter;

            if (bindable == null || assetData == null)
            {
                return converter;
            }

            return bindable.Bind(assetData);
        }

        /// <summary>
        /// An OID matches a collector when it is equal to the collector's OID or extends it by a
        /// dot, so 1.3.6.1.2.1.1.5.0 matches 1.3.6.1.2.1.1.5 but 1.3.6.1.2.1.1.50 does not. The
        /// first match in dictionary order wins, and with no match the key is null.
        /// </summary>
        protected KeyValuePair<string, SnmpAgentDataObjectCollector> FindCollectorData(string objectIdentifier)
        {
            return ObjectsToCollect.FirstOrDefault(kvp => objectIdentifier == kvp.Value.ObjectIdenitfier.ToString() || objectIdentifier.StartsWith(kvp.Value.ObjectIdenitfier.ToString() + ".", StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns the list of <see cref="Variable"/> to collect via the <see cref="ObjectsToCollect"/> collection.
        /// </summary>
        internal IList<Variable> ToVariables()
        {
            return ToVariables(null);
        }

        /// <summary>
        /// Returns the list of <see cref="Variable"/> to collect via the <see cref="ObjectsToCollect"/> collection.
        /// </summary>
        protected IList<Variable> ToVariables(IAssetData assetData)
        {
            // An entry is skipped only when it asks to be ignored and the data collected so far
            // already holds a value for its key. With null asset data every entry is requested.
            return ObjectsToCollect
                .Where(kvp => !kvp.Value.IgnoreIfAlreadyCollected || assetData == null || !assetData.HasValueFor(kvp.Key))
                .Select(kvp => new Variable(kvp.Value.ObjectIdenitfier))
                .ToList();
        }

        /// <summary>
        /// Returns an <see cref="ISnmpAssetDataCollector"/> that collects values from an SNMP MIB.
        /// </summary>
        /// <param name="collectionType">The <see cref="SnmpValuesMode"/> values.  Should be either <see cref="SnmpValuesMode.Specified"/> or <see cref="SnmpValuesMode.Next"/>.</param>
        /// <param name="community">The community to use.  Default is <c>public</c>.</param>
        public static ISnmpAssetDataCollector GetValues(SnmpValuesMode collectionType, string community = null)
        {
            return SnmpAssetDataCollectorFactory.GetValuesCollector(collectionType, community);
        }

        /// <summary>
        /// Returns an <see cref="ISnmpAssetDataCollector"/> that gets an SNMP MIB Table and correlates its values, associating appropriately with key  + Row ID.
        /// </summary>
        /// <param name="key">The key identifying this SNMP Table.</param>
        /// <param name="tableKey">The key identifying the Document that wraps this SNMP Table.</param>
        /// <param name="ignoreIfAlreadyCollected">Whether or not to ignore this Collector if a value already exists by <paramref name="key"/></param>
        /// <param name="community">The community to use.  Default is <c>public</c>.</param>
        public static ISnmpAssetDataCollector GetTable(string key, string tableKey, bool ignoreIfAlreadyCollected = false, string community = null)
        {
            return SnmpAssetDataCollectorFactory.GetTableCollector(key, tableKey, ignoreIfAlreadyCollected, community);
        }

        /// <summary>
        /// Returns a result with the success flag set only when the query gave at least one
        /// variable. An empty or null result is treated as a failed configuration, so the next one
        /// is tried.
        /// </summary>
        protected QueryResult<IList<Variable>> HandleQueryResult(ISnmpAssetAddress address, Func<IList<Variable>> Query)
        {
            try
            {
                var result = Query();
                return new QueryResult<IList<Variable>>(result, result != null && result.Count > 0);
            }
            catch(Exception ex)
            {
                // Errors are swallowed only while no configuration has yet succeeded for this
                // address. Once one has, or for an ArgumentException, the exception is rethrown
                // instead of moving on to another configuration.
                if (address.SuccessfulSnmpProtocolConfiguration != null || ex is ArgumentException)
                {
                    throw;
                }

                return new QueryResult<IList<Variable>>(null, false);
            }
        }

        /// <summary>
        /// Tries each configuration in the order given by OrderedConfigurations for the address's
        /// default and last successful setting. Select and FirstOrDefault are lazy, so queries stop
        /// at the first configuration with data.
        /// </summary>
        protected IList<Variable> RunQuery(ISnmpAssetAddress address, ISnmpProtocolConfigurations protocolConfigurations, Func<ISnmpProtocolConfiguration, IList<Variable>> Query)
        {
            var select = protocolConfigurations
                    .OrderedConfigurations(address.DefaultSnmpProtocolConfiguration, address.SuccessfulSnmpProtocolConfiguration)
                    .Select(spc => new { Result = HandleQueryResult(address, () => Query(spc)?.ToList()), Spc = spc })
                    .FirstOrDefault(selectResult => selectResult.Result.ConfigurationSucessful);

            if (select != null && select.Result != null && select.Result.Data != null)
            {
                // Stores the working configuration on the address so later calls pass it to
                // OrderedConfigurations. After this, HandleQueryResult rethrows failures rather
                // than trying the others.
                address.SuccessfulSnmpProtocolConfiguration = select.Spc;

                return select.Result.Data;
            }

            // When no configuration returned data, an empty list is returned instead of null, so
            // callers can always read Count.
            return new List<Variable>();
        }
    }
}
