using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Smi
{
    /// <summary>
    /// A Node contains the Oid and name of a Node.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "1.0")]
    [SerializableAttribute()]
    [DebuggerDisplay("Node: {Name} => {Oid}")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute("node", Namespace = "", IsNullable = false)]
    public class Node : ISmiObjects
    {
        public Node()
        {
            Status = nodeStatus.current;
        }

        [XmlElementAttribute("description", Order = 0)]
        public string Description { get; set; }

        [XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [XmlAttributeAttribute("oid")]
        public string Oid { get; set; }

        [XmlAttributeAttribute("status")]
        [System.ComponentModel.DefaultValue(nodeStatus.current)]
        public nodeStatus Status { get; set; }

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new ObjectIdentifier(Oid)) { Value = this };
            }
        }
    }
}
