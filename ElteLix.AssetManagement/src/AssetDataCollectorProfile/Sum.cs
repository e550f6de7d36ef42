using System;
using System.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;
using System.Xml.Linq;
using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategory("code")]
    [System.Xml.Serialization.XmlType(AnonymousType = true)]
    [System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
    public class Sum : IAssetDataProcessor, IXmlDocumentation
    {
        private string fromField;

        private string valueField;

        private string[] textField;

        [System.Xml.Serialization.XmlAttribute]
        public string from
        {
            get
            {
                return this.fromField;
            }
            set
            {
                this.fromField = value;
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

        [System.Xml.Serialization.XmlText]
        public string[] Text
        {
            get
            {
                return this.textField;
            }
            set
            {
                this.textField = value;
            }
        }

        IMutableAssetData IAssetDataProcessor.Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            try
            {
                var assetDataAfterProcessing = new AssetData();
                assetData.AccumulateWhere(from, value, Expression).IfNotNull(result =>
                {
                    assetDataAfterProcessing.AddValue("##INTERNAL_RESULT##", result);
                    if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                        SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("Sum", this.GetHashCode().ToString()));                   
                });
                
                return assetDataAfterProcessing;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "[Sum] (IAssetDataProcessor.Process) Failed: SELECT SUM({0}) FROM {1} WHERE {2}", value, from, Expression);
                throw;
            }
        }

        private string Expression
        {
            get
            {
                return this.Text.FirstOrDefault();
            }
        }

        public XElement XmlDocumentation
        {
            get 
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("Sum").XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                    .XmlDocumentationAdd(new XElement("Description", String.Format("Accumulate all values from column '{0}' in table '{1}' where rows match '{2}'", value, from, Expression)));
            }
        }
    }
}
