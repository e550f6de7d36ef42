namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [Serializable]
    [DebuggerDisplay("Import: {Module}::{Name}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("import", Namespace = "", IsNullable = false)]
    public class Import
    {
        [System.Xml.Serialization.XmlAttributeAttribute("module")]
        public string Module { get; set; }
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }
}
