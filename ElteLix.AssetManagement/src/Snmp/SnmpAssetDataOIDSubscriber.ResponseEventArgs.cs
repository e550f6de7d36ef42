using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ElteLix.AssetManagement.Snmp
{
    /// <summary>
    /// Event arguments pertaining to the collection of data
    /// that will be used to construct the agent's data OIDs
    /// </summary>
    public class SnmpOnValueResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the SnmpOnValueResponseEventArgs class for
        /// collecting the asset's data.
        /// </summary>
        /// <param name="Data">The data collected from the SNMP processing.</param>
        /// <param name="ObjectsToCollect">A dictionary that uses the returned
        /// object identifier from processing as a key, and a value
        /// that contains information on the data collectors responsible
        /// for collecting the data.</param>
        public SnmpOnValueResponseEventArgs(ElteLix.AssetManagement.Asset.IMutableAssetData Data, 
            IDictionary<string, SnmpAgentDataObjectCollector> ObjectsToCollect)
        {
            // Both references are stored as given, so handlers that write to Data change the
            // caller's asset data.
            this.Data = Data;
            this.ObjectsToCollect = ObjectsToCollect;
        }

        /// <summary>
        /// <see cref="ElteLix.AssetManagement.Asset.IMutableAssetData"/> that contains runtime snmp data on the asset.
        /// </summary>
        public ElteLix.AssetManagement.Asset.IMutableAssetData Data { get; private set; }

        /// <summary>
        /// Collection of SnmpAgentDataObjectCollector objects used to process results and generate custom property names.
        /// </summary>
        public IDictionary<string, SnmpAgentDataObjectCollector> ObjectsToCollect { get; private set; }
    }

    /// <summary>
    /// Event arguments pertaining to the collection of 
    /// SNMP Table data.
    /// </summary>
    public class SnmpOnTableResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Event arguments pertaining to the collection of 
        /// SNMP Table data.
        /// </summary>
        /// <param name="Data"><see cref="ElteLix.AssetManagement.Asset.IMutableAssetData"/> that contains runtime snmp data on the asset.</param>
        /// <param name="TableName">
        /// Onjecte identifier for the table. Used in determining the name
        /// of properties that should be set with the asset's table data (using the <see cref="ElteLix.AssetManagement.Interfaces.IXmlDocumentation"/>).
        /// If this data does not match with a property name that is based on 
        /// an SnmpAgent data collector, then the data will not be set.
        /// </param>
        public SnmpOnTableResponseEventArgs(ElteLix.AssetManagement.Asset.IMutableAssetData Data,
            string TableName,Lextm.SharpSnmpLib.ObjectIdentifier TableId)
        {
            // TableName and TableId are stored independently. Nothing here checks that they
            // describe the same table.
            this.Data = Data;
            this.TableId = TableId;
            this.TableName = TableName;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public ElteLix.AssetManagement.Asset.IMutableAssetData Data { get; private set; }
        /// <summary>
        /// Object Identifier associated with the SNMP Table Data Collector.
        /// </summary>
        public Lextm.SharpSnmpLib.ObjectIdentifier TableId { get; private set; }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
        /// Used in determing the name of the table
        /// when using the <see cref="ElteLix.AssetManagement.Interfaces.IXmlDocumentation"/>
        /// to generate a property name.
        public string TableName { get; private set; }
    }
}
