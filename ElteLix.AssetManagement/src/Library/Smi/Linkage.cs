namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Library.ExtensionMethods;

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("linkage", Namespace = "", IsNullable = false)]
    public class Linkage
    {
        public Linkage()
        {
            this.Items = new List<System.Object>();
            this.Implied = linkageImplied.@false;
        }

        [System.Xml.Serialization.XmlElementAttribute("augments", typeof(Augments), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("expands", typeof(Expands), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("index", typeof(Index), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("reorders", typeof(Reorders), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("sparse", typeof(Sparse), Order = 0)]
        public List<System.Object> Items { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("implied")]
        [System.ComponentModel.DefaultValueAttribute(linkageImplied.@false)]
        public linkageImplied Implied { get; set; }
    }
}
