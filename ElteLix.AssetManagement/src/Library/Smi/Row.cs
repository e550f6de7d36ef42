namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;

    /// <summary>
    /// Represents a SMI Aggregated OID structure
    /// </summary>
    /// <remarks>
    /// <![CDATA[
    /// <!--
    /// Why is the OID and Create attributes on the row and not the column?
    /// ====================================================================
    /// 
    /// Try to think how SNMP tables work. The row is a collection of columns, 
    /// an SNMP PDU will specify the columns that it requires either with a ‘get’ command for existing rows, 
    /// or with a ‘set’ if you wish to insert a new row.
    /// 
    /// If you wish to ‘insert’ a new row with old fashioned MIBS you had to know what columns 
    /// should be present in advance in order to set the correct data types, and if one of the key columns 
    /// was missing the row creation failed. The late lamented SNMPv2 created SMIv2 which introduced 
    /// the row status columns and conceptual rows that you are more familiar with.
    /// 
    /// The conceptual row tells the SNMP agent the bounds of a table, and the column objects are also bounded 
    /// as they are grouped under the conceptual row. When creating new rows you use the Create bit to allow 
    /// these objects to be in the “prepared to become active” state, essentially you can’t specify a column 
    /// so long as the create() has not approved it, and after creating the row as you might imagine, 
    /// the columns with create set to false are writeable, if any are missing you can’t commit the row.
    /// ]]>
    /// </remarks>
    [Serializable]
    [DebuggerDisplay("Row: {Name} :: {Oid}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("row", Namespace = "", IsNullable = false)]
    public class Row : ISmiObjects
    {
        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(Oid)) { Value = this };

                foreach (var item in Columns.OfType<ISmiObjects>().SelectMany(x => x.SmiObjects))
                {
                    yield return item;
                }
            }
        }

        public Row()
        {
            this.Columns = new List<Column>();
            this.Linkage = new Linkage();
            this.Create = rowCreate.@false;
            this.Status = rowStatus.current;
        }

        [System.Xml.Serialization.XmlElementAttribute("linkage", Order = 0)]
        public Linkage Linkage { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 1)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 2)]
        public string Reference { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("column", Order = 3)]
        public List<Column> Columns { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("create")]
        [System.ComponentModel.DefaultValueAttribute(rowCreate.@false)]
        public rowCreate Create { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValueAttribute(rowStatus.current)]
        public rowStatus Status { get; set; }
    }
}
