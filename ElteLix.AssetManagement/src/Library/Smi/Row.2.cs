using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Smi
{
    [GeneratedCodeAttribute("xsd", "1.0")]
    [SerializableAttribute()]
    [DebuggerDisplay("Row: {Name} :: {Oid}")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute("row", Namespace = "", IsNullable = false)]
    public class Row : ISmiObjects
    {
        public Row()
        {
            Columns = new List<Column>();
            Linkage = new Linkage();
            Create = rowCreate.@false;
            Status = rowStatus.current;
        }

        [XmlElementAttribute("linkage", Order = 0)]
        public Linkage Linkage { get; set; }

        [XmlElementAttribute("description", Order = 1)]
        public string Description { get; set; }

        [XmlElementAttribute("reference", Order = 2)]
        public string Reference { get; set; }

        [XmlElementAttribute("column", Order = 3)]
        public List<Column> Columns { get; set; }

        [XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [XmlAttributeAttribute("create")]
        [System.ComponentModel.DefaultValue(rowCreate.@false)]
        public rowCreate Create { get; set; }

        [XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValue(rowStatus.current)]
        public rowStatus Status { get; set; }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(Oid)) { Value = this };
                foreach (var item in Columns.OfType<ISmiObjects>().SelectMany(item => item.SmiObjects))
                {
                    yield return item;
                }
            }
        }
    }
}
