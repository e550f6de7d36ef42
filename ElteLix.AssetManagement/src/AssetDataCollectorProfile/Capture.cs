namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class Capture :
        ElteLix.AssetManagement.Asset.IAssetDataProcessor, 
        ElteLix.AssetManagement.Interfaces.IXmlDocumentation
    {

        private string[] patternField;

        private string sourceField;

        private string formatField;

        private string qualifierField;

        private struct NamedCapture
        {
            public bool Success;
            
            public Match Match;

            public string[] CaptureNames;

            /// <remarks>"A Unique Identifier for the processed pattern for use in debugging, Enables the ability to break at certain patterns in code debugging instead of all patterns"</remarks>
            public int UID;
        }

        private NamedCapture FindMatch(string value, string[] patterns)
        {
            NamedCapture result = new NamedCapture() {
                Success = false
            };
            
            ElteLix.AssetManagement.Library.Logging.Logger.LogVerbose(
                "[Capture] (FindMatch) Matching '{0}' against:",
                value);
            foreach (var pattern in patterns) {
                ElteLix.AssetManagement.Library.Logging.Logger.LogVerbose(
                    "[Capture]      {0}", pattern);
                
                var stopWatch = System.Diagnostics.Stopwatch.StartNew();
                var regex = new Regex(pattern, RegexOptions.IgnoreCase);

                result.UID = pattern.GetHashCode();
                
                result.CaptureNames = regex.GetGroupNames()
                    .Except(regex.GetGroupNumbers().Select(n => n.ToString())).ToArray();

                result.Match = regex.Match(value);
                result.Success = result.Match.Success;
                
                ElteLix.AssetManagement.Library.Logging.Logger.LogVerbose(
                    "[Capture] Successfully executed; Match {0}; Duration {1:N5}s",
                    result.Success ? "success" : "failed",
                    stopWatch.Elapsed.TotalSeconds);

                if (result.Success) {
                    return result;
                }
            }

            result.UID = 0;
            result.Match = null;
            result.CaptureNames = null;
            return result;
        }

        static private readonly Regex namedFormatRegex = 
            new Regex(@"\{(?!\{)(?<key>[\w]+)(:(?<fmt>(\{\{|\}\}|[^\{\}])*)?)?\}",
                RegexOptions.Compiled);
        
        private string FormatCapture(string format, NamedCapture namedCapture)
        {
            var captureValues = QualifiedCapture(null, namedCapture);

            return namedFormatRegex.Replace(format, mt => {
                var capture = captureValues.FirstOrDefault(kvp => kvp.Key == mt.Groups["key"].Value);
                return capture.Key.IsNullOrWhiteSpace() ? mt.Value
                    : string.Format(null, string.Format("{{0:{0}}}", mt.Groups["fmt"].Value), capture.Value);
            });
        }

        private IEnumerable<KeyValuePair<string, string>> QualifiedCapture(string qualifier, NamedCapture namedCapture)
        {
            var values = new List<KeyValuePair<string, string>>();
            namedCapture.CaptureNames.ForEach(captureName => {
                if (namedCapture.Match.Groups[captureName].Success) {
                    values.Add(new KeyValuePair<string, string>(
                        string.Format("{0}{1}", 
                            qualifier.IsNullOrWhiteSpace() ? "" : qualifier + ".",
                            captureName),
                        namedCapture.Match.Groups[captureName].Value));
                }
            });
            return values;
        }

        ElteLix.AssetManagement.Asset.IMutableAssetData ElteLix.AssetManagement.Asset.IAssetDataProcessor.Process(
            ElteLix.AssetManagement.Asset.IAsset asset, 
            ElteLix.AssetManagement.Asset.IAssetData assetData, 
            ElteLix.AssetManagement.Asset.IAssetData assetDataCollectedSoFar)
        {
            try {
                ElteLix.AssetManagement.Asset.IMutableAssetData data = new ElteLix.AssetManagement.Asset.AssetData();
                if (assetData.HasValueFor(source)) {
                    var value = (assetData[source] ?? "").ToString();
                    if (!value.IsNullOrWhiteSpace()) {
                        var result = FindMatch(value, this.Pattern);
                        if (result.Success) {
                            if (!qualifier.IsNullOrWhiteSpace()) {
                                QualifiedCapture(qualifier, result).ForEach(kvp => data[kvp.Key] = kvp.Value);
                            } else {
                                FormatCapture(format, result).IfNotNull(r => data.AddValue(AssignTo.INTERNALRESULT, r));
                            }

                            if (ElteLix.AssetManagement.Snmp.SnmpAssetDataCollectorSettings.IsProfileDebugging)
                                    ElteLix.AssetManagement.Snmp.SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed",
                                        new ElteLix.AssetManagement.Snmp.AssetCollectDebugEventArgs("Capture", result.UID.ToString()));
                        }
                    }
                }

                return data;
            } catch (Exception ex) {
                ElteLix.AssetManagement.Library.Logging.Logger.LogError(
                    ex, 
                    "[Capture] (IAssetDataProcessor.Process) Failed to extract data.");
                throw;
            }
        }
        
        public System.Xml.Linq.XElement XmlDocumentation
        {
            get {                
                var collection = new System.Xml.Linq.XElement("Elements");
                
                this.Pattern.ForEach(pattern =>
                    collection.XmlDocumentationAdd(
                        XmlDocumentationExtensions.XmlDocumentationElement("Pattern")
                            .XmlDocumentationAdd(
                                new System.Xml.Linq.XElement("Key", pattern.GetHashCode().ToString()))
                            .XmlDocumentationAdd(
                                new System.Xml.Linq.XElement("Description", string.Format("Extraction pattern '{0}'", pattern)))));
                
                return
                    XmlDocumentationExtensions.XmlDocumentationElement("Capture")
                        .XmlDocumentationAdd(
                            new System.Xml.Linq.XElement("Key", GetHashCode().ToString())
                         ).XmlDocumentationAdd(
                            new System.Xml.Linq.XElement("Description", string.Format(
                                "Extract from '{0}'; {1}", 
                                    source,
                                    this.qualifier.IsNullOrWhiteSpace() ? string.Format("Format capture as '{0}'", format) : string.Format("Qualify all named capture fields with '{0}'", this.qualifier)))
                         ).XmlDocumentationAdd(collection);
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Pattern")]
        public string[] Pattern {
            get {
                return this.patternField;
            }
            set {
                this.patternField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string source {
            get {
                return this.sourceField;
            }
            set {
                this.sourceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string qualifier {
            get {
                return this.qualifierField;
            }
            set {
                this.qualifierField = value;
            }
        }
    }
}
