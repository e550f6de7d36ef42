using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;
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
	public class First : IAssetDataProcessor, IXmlDocumentation
	{
		private readonly object syncObject = new object();
		private string fromField;
		private string valueField;
		private string[] textField;

		/// <inheritdoc />
		IMutableAssetData IAssetDataProcessor.Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
		{
			try
			{
				IMutableAssetData result = new AssetData();
				var data = assetData.FirstOrDefault(@from, value, Expression);
				if (data != null && data!= DBNull.Value )
				{
					result.AddValue("##INTERNAL_RESULT##", data);
					if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
					{
						// Publish an event to indicate the instruction was executed
						SnmpAssetDataOIDSubscriber.PublishEvent(@"InstructionProcessed", new AssetCollectDebugEventArgs(nameof(First), GetHashCode().ToString()));
					}
				}

				return result;
			}
			catch (Exception e)
			{
				Logger.LogError(e, $"[{nameof(Evaluate)}] (IAssetDataProcessor.Process) Failed to Evaluate expression \"{Expression}\"");
				throw;
			}
		}

		
		private string Expression => Text.FirstOrDefault();

		/// <summary>
		/// Get XML describing the selection
		/// </summary>
		public XElement XmlDocumentation => XmlDocumentationExtensions.XmlDocumentationElement(nameof(First))
			.XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
			.XmlDocumentationAdd(new XElement("Description", $"Select '{value}' from the first matching row in table '{@from}' where '{Expression}' is true"));

		[XmlAttribute]
		public string @from
		{
			get { return fromField; }
			set { fromField = value; }
		}

		[XmlAttribute]
		public string value
		{
			get { return valueField; }
			set { valueField = value; }
		}

		[XmlText]
		public string[] Text
		{
			get { return textField; }
			set { textField = value; }
		}
	}
}
