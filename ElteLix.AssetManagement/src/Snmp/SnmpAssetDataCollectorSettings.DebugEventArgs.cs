/*
 * Defines the arguments carried by debug events of the SNMP profile. The base type holds a name
 * and UID, and the SNMP variant adds an object identifier and XML documentation. Two further
 * variants cover single-value gets, with their SnmpValuesMode, and tables, with their columns.
 * SnmpAssetDataOIDSubscriber.Process tells the get and table variants apart by their type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using ElteLix.AssetManagement;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Snmp
{
    public class AssetCollectDebugEventArgs : EventArgs
    {
        public AssetCollectDebugEventArgs(string name, string UID)
        {
            Name = name;
            // this. is needed because the parameter has the same name as the property.
            this.UID = UID;
        }
        
        public string UID { get; private set; }
        public string Name { get; private set; }
    }
    
    public class SnmpEventArgs : AssetCollectDebugEventArgs
    {
        public SnmpEventArgs(string name, Lextm.SharpSnmpLib.ObjectIdentifier objectidentifier, XElement documentation,string UID)
            : base(name, UID)
        {
            this.objectidentifier = objectidentifier;
            this.Documentation = documentation;
        }
        public Lextm.SharpSnmpLib.ObjectIdentifier objectidentifier { get; private set; }
        public XElement Documentation { get; private set; }
    }

    public class AssetSnmpGetEventArgs : SnmpEventArgs
    {
        public AssetSnmpGetEventArgs(string name, Lextm.SharpSnmpLib.ObjectIdentifier objectidentifier, SnmpValuesMode dataType, XElement documentation, string UID)
            : base(name, objectidentifier, documentation,UID)
        {
            this.DataType = dataType;
        }
        public SnmpValuesMode DataType { get; private set; }
    }

    public class AssetSnmpTableEventArgs : SnmpEventArgs
    {
        public AssetSnmpTableEventArgs(string name, Lextm.SharpSnmpLib.ObjectIdentifier objectidentifier, IList<SnmpEventArgs> snmpColumns, XElement documentation, string UID)
            : base(name, objectidentifier, documentation, UID)
        {
            // ReadOnlyCollection wraps the caller's list without copying it, so later changes to
            // that list show through. A null list throws ArgumentNullException.
            this.SnmpColumns = new System.Collections.ObjectModel.ReadOnlyCollection<SnmpEventArgs>(snmpColumns);
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<SnmpEventArgs> SnmpColumns { get; private set; }
    }
}
