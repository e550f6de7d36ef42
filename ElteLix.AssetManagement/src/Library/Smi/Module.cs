namespace ElteLix.AssetManagement.Library.Smi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [Serializable]
    [DebuggerDisplay("Module: {Name}")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "1.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("module", Namespace = "", IsNullable = false)]
    public class Module
    {
        public Module()
        {
            this.Identity = new Identity();
            this.Revisions = new List<Revision>();
        }

        [System.Xml.Serialization.XmlElementAttribute("organization", Order = 0)]
        public string Organization { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("contact", Order = 1)]
        public string Contact { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("description", Order = 2)]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("reference", Order = 3)]
        public string Reference { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("revision", Order = 4)]
        public List<Revision> Revisions { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("identity", Order = 5)]
        public Identity Identity { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("language")]
        public moduleLanguage Language { get; set; }
    }
}
