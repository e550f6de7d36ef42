namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [Serializable]
    [DebuggerDisplay("WriteSyntax: {Item}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("writesyntax", Namespace = "", IsNullable = false)]
    public class WriteSyntax
    {
        [System.Xml.Serialization.XmlElementAttribute("type", typeof(Type), Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("typedef", typeof(Typedef), Order = 0)]
        public object Item { get; set; }
    }
}
