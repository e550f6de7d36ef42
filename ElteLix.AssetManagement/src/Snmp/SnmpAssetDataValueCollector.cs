/*
 * Collects SNMP values for one asset. It builds a request from the registered objects and sends it
 * as a Get or GetNext through RunQuery, which tries the protocol configurations in order and
 * records the first one that answers on the address. It then maps each returned variable back to
 * its registered key through FindCollectorData and the bound converter. Marker flags record
 * whether data was requested and received, and XmlDocumentation describes the registered objects.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Snmp;
using System;
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;
using System.Xml.Linq;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetDataValueCollector : SnmpAssetDataCollector, IXmlDocumentation
    {
        /// <summary>
        /// Chooses between Messenger.Get and Messenger.GetNext in Collect.
        /// </summary>
        private SnmpValuesMode collectionType;
        private string community;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpAssetDataValueCollector"/> class.
        /// </summary>
        /// <param name="collectionType">Type of the collection.</param>
        public SnmpAssetDataValueCollector(SnmpValuesMode collectionType)
            : this(collectionType, null)
        {
        }

        /// <summary>
        /// The single-argument constructor passes a null community here, and the display name is
        /// set for every instance.
        /// </summary>
        public SnmpAssetDataValueCollector(SnmpValuesMode collectionType, string community)
        {
            this.collectionType = collectionType;
            this.community = community;
            this.Name = "SNMP Value - Asset Data Collector";
        }

        /// <summary>
        /// Gets the asset data from the specified <see cref="IAsset"/> object.
        /// </summary>
        /// <param name="asset">The <see cref="IAsset"/>.</param>
        /// <returns>A mutable collection of <see cref="IAssetData"/>.</returns>
        /// <remarks>
        /// Implements <see cref="IAssetDataCollector.Collect"/>.
        /// </remarks>
        public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
        {
            // Without an SNMP address no request is sent and an empty result is returned.
            var address = asset.GetAddress<ISnmpAssetAddress>();
            if (address == null)
            {
                // nothing to do
                return AssetData.Empty;
            }

            // A null configuration falls back to the default, and its timeout and retry count are
            // used for every configuration RunQuery tries.
            configuration = configuration ?? AssetManagementConfiguration.Default;
            var requestTimeout = configuration.SnmpConfiguration.RequestTimeout;
            var requestRetries = configuration.SnmpConfiguration.RequestRetries;

            // Objects flagged IgnoreIfAlreadyCollected are left out when assetDataCollectedSoFar
            // already has a value for their key, so the request can be empty.
            var request = ToVariables(assetDataCollectedSoFar);
            var requestedCount = request.Count > 0;
            IMutableAssetData result = new AssetData();

            IList<Variable> response = new List<Variable>();

            // An empty request makes no network call, so the result holds no marker flags.
            if (request.Count > 0)
            {
                try
                {
                    switch (collectionType)
                    {
                        // get current values
                        case SnmpValuesMode.Specified:
                            // RunQuery returns an empty list when no configuration yields data.
                            response = RunQuery(address, configuration.SnmpConfiguration.ProtocolConfigurations, (config) => Messenger.Get(address.EndPoint, null, config, request, requestTimeout, requestRetries, configuration.Instrumentation));
                            break;

                        // get next values
                        case SnmpValuesMode.Next:
                            // GetNext returns the following OID, which may leave the requested
                            // subtree, so only responses under a requested OID are kept. For
                            // example, a request for 1.3.6.1.2.1.1 keeps 1.3.6.1.2.1.1.1.0 through
                            // the prefix "1.3.6.1.2.1.1.", and the trailing dot keeps
                            // 1.3.6.1.2.1.10 out.
                            response = RunQuery(address, configuration.SnmpConfiguration.ProtocolConfigurations, (config) => Messenger.GetNext(address.EndPoint, null, config, request, requestTimeout, requestRetries, configuration.Instrumentation));

                            // Strip extra data that doesn't correlate to the original request...
                            response = request
                                    .Select(r => r.Id.ToString() + ".")
                                    .SelectMany(r => response.Where(rr => rr.Id.ToString().StartsWith(r)))
                                    .Distinct().ToList();
                            break;
                    }
                }
                catch (TimeoutException)
                {
                    // Timeouts reach the caller. Other failures leave response as it was before
                    // the failed step and only flag the result.
                    throw;
                }
                catch (Exception)
                {
                    result["ErrorsEncountered"] = true;
                }
            }

            // This is taken from the final response, after the GetNext filtering.
            var responseCount = response.Count > 0;

            result.Merge(ConvertVariablesToAssetData(response, assetDataCollectedSoFar));

            // The markers are written only when true, so a missing marker means false.
            if (requestedCount)
            {
                result["$SnmpDataRequested"] = requestedCount;
            }
            if (responseCount)
            {
                result["$SnmpDataReceived"] = responseCount;
            }

            return result;
        }

        /// <summary>
        /// Convert a collection of <see cref="Variable"/> into a <see cref="IMutableAssetData"/> collection mapping collected Object Identifers to <see cref="ObjectsToCollect"/> to get values using a value translator.
        /// </summary>
        /// <param name="variables">The collection of <see cref="Variable"/> to convert.</param>
        /// <returns>The <see cref="IMutableAssetData"/> that has been constructed from this collection.</returns>
        public IMutableAssetData ConvertVariablesToAssetData(IList<Variable> variables, IAssetData assetDataCollectedSoFar)
        {
            // A null list throws, so Collect always passes at least an empty list.
            ArgumentValidator.ValidateArgumentNotNull("variables", variables);

            return new AssetData(
                variables
                    .DistinctBy(variable => variable.Id.ToString())
                    .Select(variable =>
                    {
                        // The first registered object whose OID equals this OID or is a dotted
                        // prefix of it wins. With no match the default pair has a null Key and is
                        // filtered out below. DistinctBy keeps only the first variable per OID.
                        var objectCollector = FindCollectorData(variable.Id.ToString());

                        return new
                        {
                            Key = objectCollector.Key,
                            Value = objectCollector.Value.IfNotNull(collector => (object)BindConverter(collector.Converter, assetDataCollectedSoFar).Convert(variable))
                        };
                    })
                    .Where(data => data.Key != null)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
        }

        /// <summary>
        /// Emits one SnmpValue element per registered object, holding the name, the collector's
        /// hash code as Key, the OID as Description and the converter's own documentation.
        /// </summary>
        public XElement XmlDocumentation
        {
            get
            {
                return AssetDataCollectorProfile.XmlDocumentationExtensions.XmlDocumentationElement("SnmpValues")
                     .XmlDocumentationAdd(new XElement ("Elements")
                        .XmlDocumentationAdd(ObjectsToCollect
                            .Select(kvp => AssetDataCollectorProfile.XmlDocumentationExtensions.XmlDocumentationElement("SnmpValue")
                                        .XmlDocumentationAdd(new XElement("Name", kvp.Value.Name))
                                        .XmlDocumentationAdd(new XElement("Key", kvp.Value.GetHashCode()))
                                        .XmlDocumentationAdd(new XElement("Description", kvp.Value.ObjectIdenitfier))
                                        .XmlDocumentationAdd(kvp.Value.Converter.As<IXmlDocumentation>().XmlDocumentation))));
            }
        }
    }
}
