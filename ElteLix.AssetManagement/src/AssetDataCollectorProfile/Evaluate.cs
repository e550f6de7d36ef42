using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;
using ElteLix.AssetManagement.Snmp;

// ReSharper disable once CheckNamespace
namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
	// Implementation of IAssetDataProcessor is generated using Visual Studios xsd.exe tool from an example xml document
	[Serializable]
	[GeneratedCode("xsd", "4.0.30319.33440")]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class Evaluate : IAssetDataProcessor, IXmlDocumentation
	{
		private readonly object syncObject = new object();
		private IList<Element> elements;
		private string tagField;
		private string[] textField;

		/// <inheritdoc />
		IMutableAssetData IAssetDataProcessor.Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
		{
			try
			{
				lock (syncObject)
				{
					if (elements == null)
					{
						elements = new ExpressionParser().Parse(Expression, new ExtendedTokeniser());
						if (elements == null || elements.Count == 0)
						{
							Logger.LogError($"[{nameof(Evaluate)}] (IAssetDataProcessor.Process) Failed to parse expression \"{Expression}\"");
						}
					}
				}

				if (elements == null || elements.Count == 0) return AssetData.Empty;

				IMutableAssetData result = new AssetData();
				ExpressionEvaluator.Evaluate(elements, assetData.MergeNew(assetDataCollectedSoFar, "Collected."))
					.IfNotNull(
						e =>
						{
							result.AddValue("##INTERNAL_RESULT##", e);
							if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
							{
								// Publish an event to indicate the expression was evaluated
								SnmpAssetDataOIDSubscriber.PublishEvent(@"InstructionProcessed", new AssetCollectDebugEventArgs(nameof(Evaluate), GetHashCode().ToString()));
							}
						});

				return result;
			}
			catch (InvalidOperationException e)
			{
				Logger.LogError(e, $"[{nameof(Evaluate)}] (IAssetDataProcessor.Process) Failed to Evaluate expression \"{Expression}\"");
			}
			catch (Exception e)
			{
				Logger.LogError(e, $"[{nameof(Evaluate)}] (IAssetDataProcessor.Process) Failed to Evaluate expression \"{Expression}\"");
				throw;
			}

			return AssetData.Empty;
		}

		/// <summary>
		/// Get XML describing the evaluation
		/// </summary>
		public XElement XmlDocumentation => XmlDocumentationExtensions.XmlDocumentationElement(nameof(Evaluate))
			.XmlDocumentationAdd(new XElement("Key", GetHashCode()))
			.XmlDocumentationAdd(new XElement("Description", $"Evaluate expression '{Expression}' using data collected from asset."));

		private string Expression => Text.FirstOrDefault();

		[XmlAttribute]
		public string tag
		{
			get { return tagField; }
			set { tagField = value; }
		}

		[XmlText]
		public string[] Text
		{
			get { return textField; }
			set { textField = value; }
		}
	}
}
