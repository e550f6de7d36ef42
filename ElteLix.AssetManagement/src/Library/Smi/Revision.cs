namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [Serializable]
    [DebuggerDisplay("Revision: {Date}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("revision", Namespace = "", IsNullable = false)]
    public class Revision
    {
        [System.Xml.Serialization.XmlElementAttribute("description", Order = 0)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("date")]
        public string Date { get; set; }
    }
}
