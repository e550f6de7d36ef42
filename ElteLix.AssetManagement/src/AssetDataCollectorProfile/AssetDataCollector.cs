using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	public class AssetDataCollector : IAssetDataCollector, IXmlDocumentation
	{
		private IAssetDataCollector assetDataCollector;
		private readonly object syncObject = new object();

		private string commentField;

		private Filter[] appliesToField;

		private object[] collectorsField;

		private object[] processingInstructionsField;

		private ContinuationTest[] continuationField;

		private AssetDataCollector[] assetDataCollectorsField;

		private string nameField;

		private string typenameField;

		private string sourceField;

		#region IAssetDataCollector Implementation

		string IAssetDataCollector.Name { get { return name; } }

		IMutableAssetData IAssetDataCollector.Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
		{
			try
			{
				IMutableAssetData collectedData = new AssetData();

				#region Copy System Data to Collected Data

				// Copy system data that are prefixed with $ to the collected data
				assetDataCollectedSoFar.Where(kvp => kvp.Key.StartsWith("$")).ForEach(kvp => collectedData.AddValue(kvp.Key, kvp.Value));

				#endregion

				#region Custom AssetDataCollector Type

				// A custom type takes precedence over external sources and sub collectors
				if (!typename.IsEmpty())
				{
					Logger.LogVerbose("[AssetDataCollector] (IAssetDataCollector.Collect) Executing asset data collector '{0}'; custom type  {1}", name, typename);
					LoadAndCreateInstanceType();
					collectedData.Merge(assetDataCollector.Collect(asset, assetDataCollectedSoFar, configuration));
				}
				#endregion

				#region External Source Files

				// External source is specified, need to load the external sources and assign to this.AssetDataCollectors and then delgate the collect to an instance of AssetDataCollector
				else if (!source.IsEmpty())
				{
					Logger.LogVerbose("[AssetDataCollector] (IAssetDataCollector.Collect) Executing asset data collector '{0}'; external sources {1}", name, source);
					LoadExternalSourceFiles();
					if (AssetDataCollectors != null && AssetDataCollectors.Length >= 1)
					{
						IMutableAssetData t = new AssetData().Merge(assetDataCollectedSoFar).Merge(collectedData);
						IMutableAssetData c = new AssetData();
						(from collector in AssetDataCollectors.OfType<IAssetDataCollector>()
							let assetData = collector.Collect(asset, t, configuration)
							select assetData)
							.ForEach(assetData =>
							{
								c.Merge(assetData);
								t.Merge(assetData);
							});
						collectedData.Merge(c);
					}
				}
				#endregion

				#region Default Processing

				else
				{
					Logger.LogVerbose("[AssetDataCollector] (IAssetDataCollector.Collect) Executing asset data collector '{0}'", name);

					if (!AppliesTo.IsEmpty() && AppliesTo.OfType<IAssetDataMatch>().FirstOrDefault(assetDataMatch => assetDataMatch.IsMatch(assetDataCollectedSoFar)) == null)
					{
						return AssetData.Empty;
					}

					if (Collectors != null)
					{
						foreach (var collector in Collectors.OfType<IAssetDataCollector>())
						{
							collectedData.Merge(collector.Collect(asset, assetDataCollectedSoFar, configuration));
						}
					}

					if (ProcessingInstructions != null)
					{
						foreach (var processor in ProcessingInstructions.OfType<IAssetDataProcessor>())
						{
							collectedData.Merge(processor.Process(asset, collectedData, assetDataCollectedSoFar));
						}
					}

					if (Continuation != null)
					{
						foreach (var continuationTest in Continuation)
						{
							var continuationType = continuationTest.Test(collectedData, assetDataCollectedSoFar);
							if (continuationType == ContinuationType.Resume)
							{
								break;
							}
							switch (continuationType)
							{
								case ContinuationType.Complete:
									throw new ContinuationCompleteException { 
										Asset = asset, 
										AssetData = new AssetData().Merge(assetDataCollectedSoFar).Merge(collectedData) };
								case ContinuationType.Terminate:
									throw new ContinuationTerminationException();
							}
						}
					}

					if (AssetDataCollectors != null && AssetDataCollectors.Length >= 1)
					{
						IMutableAssetData t = new AssetData().Merge(assetDataCollectedSoFar).Merge(collectedData);
						IMutableAssetData c = new AssetData();
						(from collector in AssetDataCollectors.OfType<IAssetDataCollector>()
							 let assetData = collector.Collect(asset, t, configuration)
							 select assetData)
							 .ForEach(assetData =>
							 {
								 c.Merge(assetData);
								 t.Merge(assetData);
							 });
						collectedData.Merge(c);
					}
				}
				#endregion

				if (!AssetManagementConfiguration.IncludeTemporaryData)
				{
					collectedData.Keys.Where(key => key.StartsWith("#")).ForEach(key => collectedData.Remove(key));
				}

				Logger.LogVerbose("[AssetDataCollector] (IAssetDataCollector.Collect) Successfully executed asset data collector '{0}'{1}.", name, (typename.IsEmpty() ? "" : string.Format(" ({0})", typename)));

				return collectedData;

			}
			catch (ContinuationCompleteException) { throw; }
			catch (ContinuationTerminationException) { throw; }
			catch (TimeoutException) { throw; }
			catch (Exception exception)
			{
				Logger.LogError("[AssetDataCollector] (IAssetDataCollector.Collect) Failed to execute asset data collector '{0}'{1}. {2}",
					name, (typename.IsEmpty() ? "" : string.Format(" ({0})", typename)), exception.Message);
				throw;
			}
		}

		#endregion

		#region Load External Sources

		private void LoadAndCreateInstanceType()
		{
			lock (syncObject)
			{
				if (assetDataCollector == null)
				{
					try
					{
						assetDataCollector = Activator.CreateInstance(Type.GetType(typename)).As<IAssetDataCollector>() ?? DefaultAssetDataCollector.Instance;
						assetDataCollector.As<AbstractAssetDataCollector>().IfNotNull(collector =>
						{
							if (collector.Name.IsEmpty())
							{
								collector.Name = name;
							}
						});
					}
					catch (Exception exception)
					{
						Logger.LogError(exception, "[AssetDataCollector] (LoadAndCreateInstanceType) Failed to load custom type '{0}' for '{1}', the default asset data collector will be used.", typename, name);
						assetDataCollector = DefaultAssetDataCollector.Instance;
					}
				}
			}
		}

		private void LoadExternalSourceFiles()
		{
			lock (syncObject)
			{
				if (AssetDataCollectors == null)
				{
					Logger.Log("[AssetDataCollector] (LoadExternalSourceFiles) Loading external source files '{0}'", Path.Combine(AssetManagementConfiguration.ProfileCustomizationDirectory, source));
					string directory = Path.Combine(AssetManagementConfiguration.ProfileCustomizationDirectory, Path.GetDirectoryName(source));
					string fileName = Path.GetFileName(source);
					try
					{
						IList<AssetDataCollector> assetDataCollectors = new List<AssetDataCollector>();
						if (Directory.Exists(directory))
						{
							var files = Directory.GetFiles(directory, fileName);
							if (files != null && files.Length >= 1)
							{
								foreach (var file in files)
								{
									CollectorProfileLoader.LoadFromFile<AssetDataCollector>(file).IfNotNull(assetDataCollector => assetDataCollectors.Add(assetDataCollector));
								}
							}
						}
						AssetDataCollectors = assetDataCollectors.ToArray();
					}
					catch (Exception exception)
					{
						Logger.LogError(exception, "[AssetDataCollector] (LoadExternalSourceFiles) Error loading external source files '{0}'",
							Path.Combine(AssetManagementConfiguration.ProfileCustomizationDirectory, source));
						AssetDataCollectors = Enumerable.Empty<AssetDataCollector>().ToArray();
					}
				}
			}
		}

		#endregion

		#region Xml Documentation

		XElement IXmlDocumentation.XmlDocumentation
		{
			get
			{
				if (!typename.IsEmpty())
				{
					LoadAndCreateInstanceType();
					return assetDataCollector.As<IXmlDocumentation>().IfNotNull(documenter => documenter.XmlDocumentation,
						// Otherwise produce default documentation for the collector
						() =>
							XmlDocumentationExtensions.XmlDocumentationElement("AssetDataCollector")
								.XmlDocumentationAdd(new XElement("Name", name))
								.XmlDocumentationAdd(new XElement("Description", string.Format("Custom collector implementation'{0}'", typename)))
					);
				}
				if (!source.IsEmpty())
				{
					LoadExternalSourceFiles();
				}
				return
					XmlDocumentationExtensions.XmlDocumentationElement("AssetDataCollector")
						.XmlDocumentationAdd(new XElement("Name", name)).XmlDocumentationAdd(
							new XElement("Elements").XmlDocumentationAdd(AppliesTo.XmlDocumentation())
								.XmlDocumentationAdd(Collectors != null ? Collectors.OfType<IXmlDocumentation>() : null)
								.XmlDocumentationAdd(ProcessingInstructions != null
									? XmlDocumentationExtensions.XmlDocumentationElement("ProcessingInstructions")
										.XmlDocumentationAdd(new XElement("Description", "Processing instructions for asset data collected"))
										.XmlDocumentationAdd(
											ProcessingInstructions.OfType<IXmlDocumentation>().XmlDocumentationAdd())
									: null)
								.XmlDocumentationAdd(AssetDataCollectors.XmlDocumentation()))
						.XmlDocumentationAdd(string.IsNullOrEmpty(Comment) ? null : new XElement("Comment", Comment));
			}
		}
		#endregion

		#region Serialized Properties

		public string Comment
		{
			get { return commentField; }
			set { commentField = value; }
		}

		[System.Xml.Serialization.XmlArrayItemAttribute("Filter", IsNullable=false)]
		public Filter[] AppliesTo
		{
			get { return appliesToField; }
			set { appliesToField = value; }
		}

		[System.Xml.Serialization.XmlArrayItemAttribute("CustomCollector", typeof(CustomCollector), IsNullable=false)]
		[System.Xml.Serialization.XmlArrayItemAttribute("SnmpAssetDataCollector", typeof(SnmpAssetDataCollector), IsNullable=false)]
		public object[] Collectors
		{
			get { return collectorsField; }
			set { collectorsField = value; }
		}

		[System.Xml.Serialization.XmlArrayItemAttribute("AssignTo", typeof(AssignTo), IsNullable=false)]
		[System.Xml.Serialization.XmlArrayItemAttribute("CustomProcessing", typeof(CustomProcessing), IsNullable=false)]
		public object[] ProcessingInstructions
		{
			get { return processingInstructionsField; }
			set { processingInstructionsField = value; }
		}

		[System.Xml.Serialization.XmlArrayItemAttribute("ContinuationTest", IsNullable=false)]
		public ContinuationTest[] Continuation
		{
			get { return continuationField; }
			set { continuationField = value; }
		}

		[System.Xml.Serialization.XmlArrayItemAttribute("AssetDataCollector", IsNullable=false)]
		public AssetDataCollector[] AssetDataCollectors
		{
			get { return assetDataCollectorsField; }
			set { assetDataCollectorsField = value; }
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string name
		{
			get { return nameField; }
			set { nameField = value; }
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string typename
		{
			get { return typenameField; }
			set { typenameField = value; }
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string source
		{
			get { return sourceField; }
			set { sourceField = value; }
		}

		#endregion
	}
}
