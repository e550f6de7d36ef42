namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class Continuation {
        
        private ContinuationTest[] continuationTestField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ContinuationTest")]
        public ContinuationTest[] ContinuationTest {
            get {
                return this.continuationTestField;
            }
            set {
                this.continuationTestField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    public enum ContinuationType {
        
        /// <remarks/>
        Resume,
        
        /// <remarks/>
        NextTest,
        
        /// <remarks/>
        Complete,
        
        /// <remarks/>
        Terminate,
    }
}
