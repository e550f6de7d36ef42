namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;
    using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class ContinuationTest {
        private readonly object syncObject = new object();
        
        private IList<ElteLix.AssetManagement.Library.SimpleExpressionEvaluator.Element> elements;

        private ContinuationType onTrueField;
        
        private ContinuationType onFalseField;
        
        private string[] textField;
        
        public ContinuationType Test(IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            try {
                Logger.LogVerbose(
                    "[ContinuationTest] (Test) Evaluate continuation expression \"{0}\"",
                    this.Expression);

                lock(syncObject) {
                    if (elements == null) {
                        if (string.IsNullOrEmpty(this.Expression)) {
                            Logger.Log(
                                "[ContinuationTest] (Test) Continuation is empty expression; collection will be terminated.");
                        } else {
                            elements = new ExpressionParser().Parse(Text.FirstOrDefault(), new ExtendedTokeniser());
                            if (elements == null || elements.Count == 0) {
                                Logger.LogError(
                                    "[ContinuationTest] (Test) Continuation expression parse resulted in no expression elements; collection will be terminated.");
                            }
                        }
                    }
                }

                if (elements == null || elements.Count == 0) {
                    return ContinuationType.Terminate;
                }

                var evaluationData = new AssetData(assetData);

                if (assetDataCollectedSoFar != null) {
                    assetDataCollectedSoFar.ForEach(datum =>
                        evaluationData.AddValue("Collected." + datum.Key, datum.Value));
                }

                var expressionResult = ExpressionEvaluator.IsTrue(elements, evaluationData);
                Logger.LogVerbose(
                    "[ContinuationTest] (Test) Successfully executed; Continuation [{0}] {1}",
                    expressionResult ? "success" : "failed",
                    expressionResult ? onTrue : onFalse);
                
                return expressionResult ? onTrue : onFalse;
            } catch (Exception ex) {
                Logger.LogError(
                    ex, 
                    "[ContinuationTest] (Test) Continuation Failed");
                throw;
            }
        }

        private string Expression
        {
            get 
            { 
                return Text == null ? null : Text.FirstOrDefault();
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ContinuationType onTrue {
            get {
                return this.onTrueField;
            }
            set {
                this.onTrueField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ContinuationType onFalse {
            get {
                return this.onFalseField;
            }
            set {
                this.onFalseField = value;
            }
        }
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string[] Text {
            get {
                return this.textField;
            }
            set {
                this.textField = value;
            }
        }
    }

    /// <summary>
    /// Throws a ContinuationComplete exception that can be caught and checked for the asset.
    /// </summary>
    [Serializable]
    public class ContinuationCompleteException : System.ApplicationException
    {
        public ContinuationCompleteException() : 
            base(string.Empty)
        {
        }

        public ContinuationCompleteException(string message)
            : base(message)
        {
        }

        protected ContinuationCompleteException(System.Runtime.Serialization.SerializationInfo info,
                                                System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            this.Asset = (IAsset)info.GetValue("Asset", typeof(IAsset));
            this.AssetData = (IAssetData)info.GetValue("AssetData", typeof(IAssetData));
        }

        #region ISerializable Members

        /// <summary>
        /// Implements the ISerializable interface and
        /// called by the runtime to serialize the object.
        /// </summary>
        /// <param name="info"> The SerializationInfo to populate with data.</param>
        /// <param name="context">The destination for this serialization.
        ///</param>
        [System.Security.Permissions.SecurityPermission(
             System.Security.Permissions.SecurityAction.LinkDemand,
             Flags=System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                                           System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Asset", this.Asset);
            info.AddValue("AssetData", this.AssetData);
        }

        #endregion

        public IAsset Asset { get; set; }

        public IAssetData AssetData { get; set; }
    }
    
    /// <summary>
    /// Thrown to signal that collection for the asset is terminated.
    /// </summary>
    [Serializable]
    public class ContinuationTerminationException : System.ApplicationException
    {
        public ContinuationTerminationException() :
            base(string.Empty)
        {
        }

        public ContinuationTerminationException(string message)
            : base(message)
        {
        }
    }
}
