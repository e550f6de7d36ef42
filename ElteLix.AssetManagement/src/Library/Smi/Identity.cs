namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [Serializable]
    [DebuggerDisplay("Identity: {Node}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("identity", Namespace = "", IsNullable = false)]
    public class Identity
    {
        [System.Xml.Serialization.XmlAttributeAttribute("node")]
        public string Node { get; set; }
    }
}
