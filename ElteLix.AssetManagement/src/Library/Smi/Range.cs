namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("range", Namespace = "", IsNullable = false)]
    public class Range
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "min")]
        public string Min { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "max")]
        public string Max { get; set; }
    }
}
