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
	// Implementation of IAssetDataMatch is generated using Visual Studios xsd.exe tool from an example xml document
	[Serializable]
	[GeneratedCode("xsd", "4.0.30319.33440")]
	[DesignerCategory("code")]
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class Filter : IAssetDataMatch, IXmlDocumentation
	{
		/// <summary>
		/// DefaultAssetDataMatcher is the default instance when no custom implementation defined <seealso cref="IAssetDataMatch"/>
		/// </summary>
		private class DefaultAssetDataMatcher : IAssetDataMatch
		{
			public static readonly DefaultAssetDataMatcher Instance = new DefaultAssetDataMatcher();

			bool IAssetDataMatch.IsMatch(IAssetData assetData)
			{
				Logger.Log($"[{nameof(DefaultAssetDataMatcher)}] (IAssetDataMatch.IsMatch) The default asset data matcher is being executed");
				return true;
			}
		}

		private readonly object syncObject = new object();
		private IAssetDataMatch assetDataMatch;
		private IList<Element> elements;
		private string nameField;
		private string typenameField;
		private string[] textField;

		private string Expression => Text.FirstOrDefault();

		/// <summary>
		/// Execute the filter to check if the asset matches the filter criteria
		/// </summary>
		/// <param name="assetData">asset data to test</param>
		bool IAssetDataMatch.IsMatch(IAssetData assetData)
		{
			if (string.IsNullOrEmpty(typename))
			{
				// Collecting
				try
				{
					Logger.LogVerbose($"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter '{name}'; Verify if asset matches \"{Expression}\"");

					lock (syncObject)
					{
						if (elements == null)
						{
							if (string.IsNullOrEmpty(Expression))
							{
								Logger.Log($"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter is empty expression; will match all assets", name);
							}
							else
							{
								elements = new ExpressionParser().Parse(Text.FirstOrDefault(), new ExtendedTokeniser());
								if (elements == null || elements.Count == 0)
								{
									Logger.LogError($"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter parse resulted in no expression elements; will match all assets");
								}
							}
						}
					}

					// Empty expression always match the asset
					if (elements == null || elements.Count == 0) return true;

					var isMatch = ExpressionEvaluator.IsTrue(elements, assetData);

					// Calculate a match
					Logger.LogVerbose($"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter '{name}'; Successfully executed; Match {(isMatch ? "success" : "failed")}");
					if (isMatch && SnmpAssetDataCollectorSettings.IsProfileDebugging)
					{
						// Publish an event to indicate the filter was executed
						SnmpAssetDataOIDSubscriber.PublishEvent(@"InstructionProcessed", new AssetCollectDebugEventArgs(nameof(Filter), GetHashCode().ToString()));
					}

					return isMatch;
				}
				catch (Exception e)
				{
					Logger.LogError(e, $"[{nameof(Filter)}] (IAssetDataProcessor.Process) Filter '{name}'; Failed to match asset with expression");
					throw;
				}
			}

			LoadAndCreateInstanceType();
			try
			{
				// Calculate a match
				Logger.Log($"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter '{name}'; Execute custom implementation '{assetDataMatch.GetType().Name}'");
				var isMatch = assetDataMatch.IsMatch(assetData);
				Logger.Log($"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter '{name}'; Successfully executed; Match {(isMatch ? "success" : "failed")}");

				if (isMatch && SnmpAssetDataCollectorSettings.IsProfileDebugging)
				{
					// Publish an event to indicate the filter was executed
					SnmpAssetDataOIDSubscriber.PublishEvent(@"InstructionProcessed", new AssetCollectDebugEventArgs(nameof(Filter), assetDataMatch.GetHashCode().ToString()));
				}

				return isMatch;
			}
			catch (Exception e)
			{
				Logger.LogError(e, $"[{nameof(Filter)}] (IAssetDataMatch.IsMatch) Filter '{name}'; Failed to execute filter");
				throw;
			}
		}

		/// <summary>
		/// Lazy load and instantiate the type
		/// </summary>
		private void LoadAndCreateInstanceType()
		{
			lock (syncObject)
			{
				if (assetDataMatch != null) return;

				try
				{
					assetDataMatch = Activator.CreateInstance(Type.GetType(typename)).As<IAssetDataMatch>() ?? DefaultAssetDataMatcher.Instance;
				}
				catch (Exception e)
				{
					Logger.LogError(e, $"[{nameof(Filter)}] (LoadAndCreateInstanceType) '{name}'; Failed to load custom type '{typename}', the default asset data matcher will be used.");
					assetDataMatch = DefaultAssetDataMatcher.Instance;
				}
			}
		}

		/// <summary>
		/// Get XML describing the filter
		/// </summary>
		XElement IXmlDocumentation.XmlDocumentation
		{
			get
			{
				if (string.IsNullOrEmpty(typename))
				{
					return XmlDocumentationExtensions.XmlDocumentationElement(nameof(Filter))
						.XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
						.XmlDocumentationAdd(new XElement("Name", name))
						.XmlDocumentationAdd(new XElement("Description", Expression));
				}

				LoadAndCreateInstanceType();
				return assetDataMatch.As<IXmlDocumentation>()?.XmlDocumentation ??
				       XmlDocumentationExtensions.XmlDocumentationElement(nameof(Filter))
					       .XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
					       .XmlDocumentationAdd(new XElement("Name", name))
					       .XmlDocumentationAdd(new XElement("Description", $"Custom filter implementation '{typename}'"));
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

		[XmlText]
		public string[] Text
		{
			get { return textField; }
			set { textField = value; }
		}
	}
}
