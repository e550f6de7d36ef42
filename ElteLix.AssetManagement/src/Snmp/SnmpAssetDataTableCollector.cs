/*
 * Collects one SNMP table for an asset into a DataTable stored under TableName. Collect checks
 * that every registered column OID sits exactly one arc below TableIdentifier, queries the table
 * through RunQuery and Messenger.GetTable, and groups the returned variables into rows keyed by
 * the OID suffix after the column. If converting a value raises InvalidCastException, it
 * re-queries one column at a time and rebuilds the table. Timeouts propagate to the caller, other
 * query failures set "ErrorsEncountered", and "$SnmpDataRequested"/"$SnmpDataReceived" are added
 * only when true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetDataTableCollector : SnmpAssetDataCollector, IXmlDocumentation
    {
        public string Community { get; private set; }

        public SnmpAssetDataTableCollector(string tableName, ObjectIdentifier tableIdentifier,
            bool ignoreIfAlreadyCollected, string community)
        {
            // Name and TableName hold the same value, and TableName is also the key of the result
            // and of the already-collected check.
            Name = TableName = tableName;
            TableIdentifier = tableIdentifier;
            IgnoreIfAlreadyCollected = ignoreIfAlreadyCollected;
            Community = community;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "SnmpDataColumn ownership will be transfer to DataTable")]
        public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar,
            IAssetManagementConfiguration configuration)
        {
            // The explicit cast requires the asset to implement IAssetAddressing.
            var snmpAddress = ((IAssetAddressing)asset).GetAddress<ISnmpAssetAddress>();

            if (snmpAddress == null)
            {
                // Unable to collect data because this asset doesn't have an SNMP address
                return AssetData.Empty;
            }
            
            // Skipping happens only when the flag is set and earlier data already holds a value
            // under TableName.
            if (IgnoreIfAlreadyCollected && assetDataCollectedSoFar != null && assetDataCollectedSoFar.HasValueFor(TableName))
            {
                // No need to collect because the asset has indicated that it already has this value, ignore it.
                return AssetData.Empty;
            }

            // A null configuration falls back to the default for timeout, retries, protocol
            // settings and instrumentation.
            configuration = configuration ?? AssetManagementConfiguration.Default;
            int requestTimeout = configuration.SnmpConfiguration.RequestTimeout;
            int requestRetries = configuration.SnmpConfiguration.RequestRetries;

            int tableIdentifierLength = TableIdentifier.ToNumerical().Length;
            string tableMask = TableIdentifier + ".";

            var columns = ToVariables();

            if (columns.Count(variable => variable.Id.ToString().StartsWith(tableMask, StringComparison.Ordinal)) != columns.Count)
            {
                throw new InvalidOperationException(string.Format("Not all columns defined belong to table {0}", TableIdentifier));
            }

            // Each column must be exactly one arc longer than the table: "1.2.3.1.4" has 5 arcs, 5
            // - 4 = 1 passes, while "1.2.3.1.4.1" fails.
            if (columns.Count(variable => variable.Id.ToNumerical().Length - tableIdentifierLength == 1) != columns.Count)
            {
                throw new InvalidOperationException("Some columns defined are not valid, too many octets");
            }

            // All columns must share the same second-to-last arc; an empty column list gives zero
            // distinct values and also throws here.
            if (columns.Select(variable => {
                var id = variable.Id.ToNumerical();

                return id[id.Length - 2];
            }).Distinct().Count() != 1)
            {
                throw new InvalidOperationException(string.Format("Some columns have been defined as belonging to a different table entity, the octet after table mask '{0}' should be the same.", tableMask));
            }
            
            bool wasDataRequested = columns.Count > 0;
            IMutableAssetData assetData = new AssetData();
            // Starts empty so that a failed query, other than a timeout, still leads to an empty
            // table rather than a null.
            IList<Variable> response = new List<Variable>();

            try
            {
                response = RunQuery(snmpAddress, configuration.SnmpConfiguration.ProtocolConfigurations,
                    config => Messenger.GetTable(snmpAddress.EndPoint, config, TableIdentifier, columns, requestTimeout, requestRetries, configuration.Instrumentation));
            }
            catch (TimeoutException)
            {
                // We don't catch the TimeoutException because it represents the case of an exceptionally unresponsive device.
                // We want that to bubble up to get out of the way so we can drop that device.
                throw;
            }
            catch (Exception)
            {
                // Non-timeout failures are recorded as a flag and collection goes on with whatever
                // response is held.
                assetData["ErrorsEncountered"] = true;
            }

            DataTable dataTable = new DataTable(TableName);
            // ROW_IDENTIFIER holds each row's index, the part of the OID after the column prefix.
            dataTable.Columns.Add(new DataColumn("ROW_IDENTIFIER", typeof(string)));

            IDictionary<string, SnmpDataColumn> dataColumns = new Dictionary<string, SnmpDataColumn>();

            // One typed column per registered object; the dictionary key is the column OID plus
            // ".", so "1.2.3.1.1." does not match variables of column "1.2.3.1.10".
            ObjectsToCollect.ForEach(kvp =>
            {
                var dataColumn = new SnmpDataColumn(kvp.Key, BindConverter(kvp.Value.Converter, assetDataCollectedSoFar));
                dataColumns.Add(kvp.Value.ObjectIdenitfier + ".", dataColumn);
                dataTable.Columns.Add(dataColumn);
            });

            // Strips the matching column prefix, e.g. "1.2.3.1.4.7" with key "1.2.3.1.4." gives
            // "7"; Single throws if no key or several keys match.
            Func<string, string> removeColumnId = (id) =>
            {
                string value = dataColumns.Keys.Single(c => id.StartsWith(c, StringComparison.Ordinal));

                return id.Replace(value, "");
            };

            // Rows are cleared first so the second call after the fallback does not duplicate
            // rows; variables with the same index form one row, and columns with no variable for
            // that index stay DBNull.
            Action<IEnumerable<Variable>, IDictionary<string, SnmpDataColumn>, DataTable> buildDataTable = (result, columnData, outputDataTable) => {
                outputDataTable.Rows.Clear();

                result.Select(ro => new {
                    RowId = removeColumnId.Invoke(ro.Id.ToString()),
                    DataColumn = columnData.Single(kvp => ro.Id.ToString().StartsWith(kvp.Key, StringComparison.Ordinal)).Value,
                    Variable = ro
                }).GroupBy(o => o.RowId).ForEach(group => {
                    var row = outputDataTable.NewRow();
                    row["ROW_IDENTIFIER"] = group.Key;

                    foreach (var values in group)
                    {
                        // Each cell uses its own column's converter; a failed conversion raises
                        // InvalidCastException, which triggers the per-column fallback below.
                        row[values.DataColumn] = values.DataColumn.Converter.Convert(values.Variable);
                    }

                    outputDataTable.Rows.Add(row);
                });

            };

            try 
            {
                buildDataTable(response, dataColumns, dataTable);
            }
            catch (InvalidCastException) {
                // Fallback: the combined response is dropped and each column is queried alone,
                // with results appended in column order.
                response.Clear();
                
                columns.ForEach(variable => {
                    try
                    {
                        RunQuery(snmpAddress, configuration.SnmpConfiguration.ProtocolConfigurations,
                            config => Messenger.GetTable(snmpAddress.EndPoint, config, TableIdentifier, new List<Variable>() { variable }, requestTimeout, requestRetries, configuration.Instrumentation))
                         .ForEach(responseVariable => {
                             response.Add(responseVariable);
                         });
                    }
                    catch (TimeoutException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        assetData["ErrorsEncountered"] = true;
                    }
                });

                // This rebuild is not guarded, so an InvalidCastException here reaches the caller.
                buildDataTable(response, dataColumns, dataTable);
            }

            // Counts raw variables, so data can be reported as received even when no row was
            // built.
            bool wasDataReceived = response.Count > 0;

            // If at least one of the values had data populate the AssetData object with the table
            if (dataTable.Rows.Count > 0)
            {
                // The table is added only when at least one row exists; an empty result leaves the
                // key absent.
                assetData.AddValue(TableName, dataTable);
            }

            if (wasDataRequested)
            {
                // These markers are set only when true, so a missing key means false.
                assetData["$SnmpDataRequested"] = wasDataRequested;
            }

            if (wasDataReceived)
            {
                assetData["$SnmpDataReceived"] = wasDataReceived;
            }
            
            return assetData;
        }

        public bool IgnoreIfAlreadyCollected { get; set; }

        public XElement XmlDocumentation
        {
            get
            {
                // Keys are the GetHashCode values of this collector and of each collected object,
                // matching the keys the OID collectors publish in their events.
                return XmlDocumentationExtensions.XmlDocumentationElement("SnmpTable")
                .XmlDocumentationAdd(new XElement("Name", Name))
                .XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
                .XmlDocumentationAdd(new XElement("Description", TableIdentifier))
                .XmlDocumentationAdd(new XElement("Elements")
                    .XmlDocumentationAdd(ObjectsToCollect.Select(kvp => XmlDocumentationExtensions.XmlDocumentationElement("SnmpTableColumn")
                    .XmlDocumentationAdd(new XElement("Name", kvp.Value.Name))
                    .XmlDocumentationAdd(new XElement("Key", kvp.Value.GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Description", kvp.Value.ObjectIdenitfier))
                    .XmlDocumentationAdd(kvp.Value.Converter.As<IXmlDocumentation>().XmlDocumentation))
                ));
            }
        }

        public string TableName { get; private set; }

        public ObjectIdentifier TableIdentifier { get; private set; }

        /// <summary>
        /// A DataColumn typed by its converter's Type that carries the converter, so each cell is
        /// converted by the column it belongs to.
        /// </summary>
        private class SnmpDataColumn : DataColumn
        {
            public SnmpDataColumn(string columnName, ISnmpVariableConverter converter)
                : base(columnName, converter.Type)
            {
                Converter = converter;
            }

            public ISnmpVariableConverter Converter { get; private set; }
        }
    }
}
