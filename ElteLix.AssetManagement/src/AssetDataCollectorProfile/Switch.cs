using System.Linq;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Configuration;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class Switch : IAssetDataProcessor, IXmlDocumentation
    {
        private Case[] caseField;

        private Default defaultField;

        private string valueField;

        [System.Xml.Serialization.XmlElement("Case")]
        public Case[] Case
        {
            get
            {
                return this.caseField;
            }
            set
            {
                this.caseField = value;
            }
        }

        public Default Default
        {
            get
            {
                return this.defaultField;
            }
            set
            {
                this.defaultField = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute]
        public string value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }

        IMutableAssetData IAssetDataProcessor.Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            try
            {
                var assetDataAfterProcessing = new AssetData();
                var combinedAssetData = assetData.MergeNew(assetDataCollectedSoFar, "Collected.");
                if (combinedAssetData.HasValueFor(value))
                {                    
                    string testValue = (combinedAssetData[value] ?? "").ToString();                    
                    (Case ?? new Case[0]).FirstOrDefault(test => testValue.Like(test.match))
                        .IfNull(() => Default != null ? new Case() { value = Default.value } : null)
                        .IfNotNull(test =>
                        {
                            assetDataAfterProcessing.AddValue("##INTERNAL_RESULT##", test.value);
                            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                                SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("Case", test.GetHashCode().ToString()));
                        });
                }

                return assetDataAfterProcessing;
            }
            catch (System.Exception exception)
            {
                Logger.LogError(exception, "[Switch] (IAssetDataProcessor.Process) Failed: for {0}", value);
                throw;
            }
        }

        public XElement XmlDocumentation
        {
            get 
            {
                var elements = new XElement("Elements");
                (Case ?? new Case[0]).ForEach(test => elements.XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentationElement("Case").XmlDocumentationAdd(new XElement("Key", test.GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Description", string.Format("'{0}' Then '{1}'", test.match, test.value)))));
                Default.IfNotNull(test => elements.XmlDocumentationAdd(new XElement("Item", string.Format("Default '{0}'", test.value))));
                
                return XmlDocumentationExtensions.XmlDocumentationElement("Switch").XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Description", string.Format("On '{0}' being like", value))).XmlDocumentationAdd(elements);
            }
        }
    }
}
