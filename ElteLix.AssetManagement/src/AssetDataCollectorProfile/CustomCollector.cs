using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Linq;
using System.Xml.Serialization;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

// ReSharper disable once CheckNamespace
namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
	// Implementation of IAssetDataCollector is generated using Visual Studios xsd.exe tool from an example xml document
	[Serializable]
	[GeneratedCode("xsd", "4.0.30319.33440")]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class CustomCollector : IAssetDataCollector, IXmlDocumentation
	{
		private readonly object syncObject = new object();
		private IAssetDataCollector assetDataCollector;
		private string nameField;
		private string typenameField;

		/// <summary>
		/// Name of custom collector, used in 'Collects' SNMP tagging
		/// </summary>
		string IAssetDataCollector.Name => name;

		/// <summary>
		/// Collect data from asset using the custom collector implementation;
		/// if custom implementation fails to be instantiated then the default asset data collector will be used
		/// </summary>
		/// <param name="asset">asset being collected</param>
		/// <param name="assetData">current asset data being collected (only that collected by the same collector)</param>
		/// <param name="configuration"></param>
		/// <returns>collected asset data to merge into asset data collected so far</returns>
		IMutableAssetData IAssetDataCollector.Collect(IAsset asset, IAssetData assetData, IAssetManagementConfiguration configuration)
		{
			LoadAndCreateInstanceType();
			return assetDataCollector.Collect(asset, assetData, configuration);
		}

		/// <summary>
		/// Lazy load and instantiate the type
		/// </summary>
		private void LoadAndCreateInstanceType()
		{
			lock (syncObject)
			{
				if (assetDataCollector != null) return;
				try
				{
					assetDataCollector = Activator.CreateInstance(Type.GetType(typename)).As<IAssetDataCollector>() ?? DefaultAssetDataCollector.Instance;
				}
				catch (Exception e)
				{
					assetDataCollector = DefaultAssetDataCollector.Instance;
					Logger.LogError(e, $"[CustomCollector] (IAssetDataCollector.Collect) Failed to load custom type '{typename}' for '{name}', the default asset data collector will be used.");
				}
			}
		}

		/// <summary>
		/// Get XML describing the collector
		/// </summary>
		XElement IXmlDocumentation.XmlDocumentation
		{
			get
			{
				LoadAndCreateInstanceType();
				return assetDataCollector.As<IXmlDocumentation>()?.XmlDocumentation ??
				       XmlDocumentationExtensions.XmlDocumentationElement("AssetDataCollector")
					       .XmlDocumentationAdd(new XElement("Name", name))
					       .XmlDocumentationAdd(new XElement("Description", $"Custom collector implementation'{typename}'"));
			}
		}

		[XmlAttribute]
		public string name
		{
			get { return nameField; }
			set { nameField = value; }
		}

		[XmlAttribute]
		public string typename
		{
			get { return typenameField; }
			set { typenameField = value; }
		}
	}
}
