using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Linq;
using System.Xml.Serialization;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

// ReSharper disable once CheckNamespace
namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
	// Implementation of IAssetDataProcessor is generated using Visual Studios xsd.exe tool from an example xml document
	[Serializable]
	[GeneratedCode("xsd", "4.0.30319.33440")]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class CustomProcessing : IAssetDataProcessor, IXmlDocumentation
	{
		/// <summary>
		/// DefaultAssetDataProcessor is the default instance when no custom implementation defined <seealso cref="IAssetDataProcessor"/>
		/// </summary>
		private class DefaultAssetDataProcessor : IAssetDataProcessor
		{
			public static readonly DefaultAssetDataProcessor Instance = new DefaultAssetDataProcessor();

			private DefaultAssetDataProcessor()
			{
			}

			/// <summary>
			/// Process asset and return the processed asset data;
			/// There is no custom implementation so no data will be collected
			/// </summary>
			/// <param name="asset">asset being processed</param>
			/// <param name="assetData">current asset data being processed (only that processed by the same processor)</param>
			/// <param name="assetDataCollectedSoFar">asset data collected so far for asset</param>
			/// <returns>processed asset data to merge into asset data collected so far</returns>
			IMutableAssetData IAssetDataProcessor.Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
			{
				Logger.Log($"[{nameof(DefaultAssetDataProcessor)}] (IAssetDataProcessor.Process) The default asset data processor is being executed");
				return AssetData.Empty;
			}
		}

		private readonly object syncObject = new object();
		private IAssetDataProcessor assetDataProcessor;
		private string nameField;
		private string typenameField;

		/// <summary>
		/// Process asset and return the processed asset data using the custom processor implementation;
		/// if custom implementation fails to be instantiated then the default asset data processor will be used
		/// </summary>
		/// <param name="asset">asset being processed</param>
		/// <param name="assetData">current asset data being processed (only that processed by the same processor)</param>
		/// <param name="assetDataCollectedSoFar">asset data collected so far for asset</param>
		/// <returns>processed asset data to merge into asset data collected so far</returns>
		IMutableAssetData IAssetDataProcessor.Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
		{
			LoadAndCreateInstanceType();
			return (assetDataProcessor ?? DefaultAssetDataProcessor.Instance).Process(asset, assetData, assetDataCollectedSoFar);
		}

		/// <summary>
		/// Lazy load and instantiate the type
		/// </summary>
		private void LoadAndCreateInstanceType()
		{
			lock (syncObject)
			{
				if (assetDataProcessor != null) return;

				if (string.IsNullOrEmpty(typename))
				{
					Logger.LogError($"[{nameof(CustomProcessing)}] (IAssetDataProcessor.Process) CustomProcessing '{name}'; Type not specified for, the default asset data processor will be used.");
					return;
				}

				try
				{
					assetDataProcessor = Activator.CreateInstance(Type.GetType(typename)).As<IAssetDataProcessor>() ?? DefaultAssetDataProcessor.Instance;
				}
				catch (Exception e)
				{
					assetDataProcessor = DefaultAssetDataProcessor.Instance;
					Logger.LogError(e, $"[{nameof(CustomProcessing)}] (IAssetDataProcessor.Process) CustomProcessing '{name}'; Failed to load custom type '{typename}', the default asset data processor will be used.");
				}
			}
		}

		/// <summary>
		/// Get XML describing the processing operation
		/// </summary>
		XElement IXmlDocumentation.XmlDocumentation
		{
			get
			{
				LoadAndCreateInstanceType();
				return assetDataProcessor.As<IXmlDocumentation>()?.XmlDocumentation ??
					XmlDocumentationExtensions.XmlDocumentationElement("CustomProcessing")
					.XmlDocumentationAdd(new XElement("Name", name))
					.XmlDocumentationAdd(new XElement("Description", $"Custom processing implementation '{typename}'"));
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
