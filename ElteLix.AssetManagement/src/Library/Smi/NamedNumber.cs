namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [Serializable]
    [DebuggerDisplay("NamedNumber: {Name} = {Number}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("namednumber", Namespace = "", IsNullable = false)]
    public class NamedNumber
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "number")]
        public string Number { get; set; }
    }
}
