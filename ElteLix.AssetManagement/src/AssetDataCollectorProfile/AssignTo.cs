namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using System;
    using System.Linq;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class AssignTo:
        ElteLix.AssetManagement.Asset.IAssetDataProcessor, 
        ElteLix.AssetManagement.Interfaces.IXmlDocumentation
        {
        private readonly object syncObject = new object();
        
        private ElteLix.AssetManagement.Asset.IAssetDataProcessor assetDataProcessor;

        public const string INTERNALRESULT = "##INTERNAL_RESULT##";
        
        private string commentField;
        
        private Filter[] appliesToField;

        private object itemField;
        
        private string nameField;
        
        ElteLix.AssetManagement.Asset.IMutableAssetData ElteLix.AssetManagement.Asset.IAssetDataProcessor.Process(
            ElteLix.AssetManagement.Asset.IAsset asset, 
            ElteLix.AssetManagement.Asset.IAssetData assetData, 
            ElteLix.AssetManagement.Asset.IAssetData assetDataCollectedSoFar)
        {
            AssignAssetDataProcessor();
            try {
                if (this.AppliesTo == null || this.AppliesTo.Length == 0 ||
                    this.AppliesTo.OfType<ElteLix.AssetManagement.Asset.IAssetDataMatch>().FirstOrDefault(
                        assetDataMatch => assetDataMatch.IsMatch(assetData.MergeNew(assetDataCollectedSoFar, "Collected."))) != null)
                {
                    var data = (ElteLix.AssetManagement.Asset.IMutableAssetData)assetDataProcessor.Process(
                        asset, 
                        assetData, 
                        assetDataCollectedSoFar);

                    if (!name.IsNullOrWhiteSpace() && name != "*" && data.Count() == 1) {
                        data.First().IfNotNull(kvp => {
                            data.Remove(kvp.Key);
                            data[name] = kvp.Value;
                        });
                    } else if (!name.IsNullOrWhiteSpace() && name != "*" && data.Count() > 1) {
                        ElteLix.AssetManagement.Library.Logging.Logger.Log(
                            "[AssignTo] (IAssetDataProcessor.Process) AssignTo '{0}'; too many values in result",
                            name);
                    }

                    if (data.Count() > 0) {
                        ElteLix.AssetManagement.Library.Logging.Logger.LogVerbose(
                            "[AssignTo] (IAssetDataProcessor.Process) Assigned values:");
                        data.ForEach(kvp => {
                            ElteLix.AssetManagement.Library.Logging.Logger.LogVerbose(
                                "[AssignTo]    {0} = '{1}'", 
                                kvp.Key, kvp.Value);
                        });
                    }

                    return data;
                }

                return ElteLix.AssetManagement.Asset.AssetData.Empty;
            } catch (Exception ex) {
                ElteLix.AssetManagement.Library.Logging.Logger.LogError(
                    ex, "[AssignTo] (IAssetDataProcessor.Process) AssignTo '{0}'; Processing instruction of type '{1}' failed", 
                    name, assetDataProcessor.GetType().Name);
                throw;
            }
        }

        private void AssignAssetDataProcessor()
        {
            lock (syncObject) {
                if (assetDataProcessor == null) {
                    assetDataProcessor = Item.As<ElteLix.AssetManagement.Asset.IAssetDataProcessor>() ??
                        new CustomProcessing() { 
                            name = name
                        };

                    if (assetDataProcessor.GetType() == typeof(CustomProcessing)) {
                        ElteLix.AssetManagement.Library.Logging.Logger.LogError(
                            "[{0}] (IAssetDataProcessor.Process) AssignTo '{1}'; The asset data processor '{2}' does not implement the IAssetDataProcessor interface, using the default implementation", 
                            this.GetType().Name, name, assetDataProcessor.GetType().Name);
                    }
                }                
            }
        }

        public System.Xml.Linq.XElement XmlDocumentation
        {
            get {
                AssignAssetDataProcessor();

                return
                    XmlDocumentationExtensions.XmlDocumentationElement("AssignTo")
                        .XmlDocumentationAdd(
                            new System.Xml.Linq.XElement("Name", string.IsNullOrEmpty(this.name) ? "Capture values from the asset data by pattern matching" : this.name)
                         ).XmlDocumentationAdd(
                            this.AppliesTo == null || this.AppliesTo.Length == 0 ? null : this.AppliesTo.XmlDocumentation()
                         ).XmlDocumentationAdd(
                            this.assetDataProcessor.As<ElteLix.AssetManagement.Interfaces.IXmlDocumentation>().XmlDocumentation
                         ).XmlDocumentationAdd(
                            string.IsNullOrEmpty(Comment) ? null : new System.Xml.Linq.XElement("Comment", Comment));
            }
        }
        
        public string Comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Filter", IsNullable=false)]
        public Filter[] AppliesTo {
            get {
                return this.appliesToField;
            }
            set {
                this.appliesToField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Capture", typeof(Capture))]
        [System.Xml.Serialization.XmlElementAttribute("Evaluate", typeof(Evaluate))]
        [System.Xml.Serialization.XmlElementAttribute("First", typeof(First))]
        [System.Xml.Serialization.XmlElementAttribute("Sum", typeof(Sum))]
        [System.Xml.Serialization.XmlElementAttribute("Switch", typeof(Switch))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }
}
