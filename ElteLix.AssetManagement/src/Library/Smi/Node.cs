using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace ElteLix.AssetManagement.Library.Smi
{
    #region Node
    /// <summary>
    /// <object name="Node" type="container">
    ///     <p>
    ///         Represents a tree node in an object identifier.
    ///         Nodes have a name, a status, a description, and a parent in the object tree.
    ///     </p>
    /// </object>
    /// </summary>
    [Serializable]
    [GeneratedCode("xsd", "1.0")]
    [DebuggerDisplay("Node: {Name} => {Oid}")]
    [XmlType(AnonymousType = true)]
    [XmlRoot("node", Namespace = "", IsNullable = false)]
    public class Node : ISmiObjects
    {
        #region ISmiObjects Members

        IEnumerable<SmiObject> ISmiObjects.SmiObjects
        {
            get
            {
                yield return new SmiObject(new Lextm.SharpSnmpLib.ObjectIdentifier(this.Oid)) { Value = this };
            }
        }

        #endregion

        public Node()
        {
            this.Status = nodeStatus.current;
        }

        /// <summary>
        /// <object name="description" type="element" schema="Smidge">
        ///     <p>
        ///         Documentation for the object.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlElement("description", Order=0)]
        public string Description { get; set; }

        /// <summary>
        /// <object name="name" type="attribute" schema="Smidge">
        ///     <p>
        ///         The object's designation.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// <object name="oid" type="attribute" schema="Smidge">
        ///     <p>
        ///         The object's numeric identifier.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlAttribute("oid")]
        public string Oid { get; set; }

        /// <summary>
        /// <object name="status" type="attribute" schema="Smidge">
        ///     <p>
        ///         Defines an object's status.
        ///     </p>
        ///     <p>
        ///         Possible values are: <literal>current</literal>, <literal>deprecated</literal> and <literal>obsolete</literal>.
        ///     </p>
        /// </object>
        /// </summary>
        [XmlAttribute("status")]
        [DefaultValue(nodeStatus.current)]
        public nodeStatus Status { get; set; }
    }
    #endregion Node
}
