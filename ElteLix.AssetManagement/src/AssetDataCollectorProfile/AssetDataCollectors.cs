namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class AssetDataCollectors {
        
        private AssetDataCollector[] assetDataCollectorField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AssetDataCollector")]
        public AssetDataCollector[] AssetDataCollector {
            get {
                return this.assetDataCollectorField;
            }
            set {
                this.assetDataCollectorField = value;
            }
        }
    }
}
