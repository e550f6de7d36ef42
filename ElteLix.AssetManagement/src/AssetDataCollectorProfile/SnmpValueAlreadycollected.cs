namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum SnmpValueAlreadycollected {
        
        /// <remarks/>
        Collect,
        
        /// <remarks/>
        Ignore,
    }
}
