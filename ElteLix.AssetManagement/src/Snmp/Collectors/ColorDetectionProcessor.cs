/*
 * Decides whether the device prints in color and always writes the answer to Asset.ColorSupported.
 * Process reads values through AssetDataBinder, which prefers data collected so far over the raw
 * assetData. It tries an explicit flag first, then the process colorant count, the supply
 * colorants, the color meters and finally the model name, stopping at the first test that returns
 * true. A value absent from both sources falls back to its type's default, and with no tests
 * passing the answer written is false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
	internal sealed class ColorDetectionProcessor : IAssetDataProcessor, IXmlDocumentation
	{
		private class AssetDataBinder
		{
			private IAssetData assetData;
			private IAssetData assetDataCollectedSoFar;

			public AssetDataBinder(IAssetData assetData, IAssetData assetDataCollectedSoFar)
			{
				this.assetData = assetData;
				this.assetDataCollectedSoFar = assetDataCollectedSoFar;
			}

			/// <summary>
			/// A key present in the collected data wins even if it holds a default value; only
			/// absent keys fall back to assetData.
			/// </summary>
			public T Get<T>(string key)
			{
				if (assetDataCollectedSoFar.HasValueFor(key))
					return assetDataCollectedSoFar.GetValue<T>(key);
				return assetData.GetValueOrDefault<T>(key);
			}
		}

		/// <summary>
		/// Black is left out, so a supply list holding only a black toner does not count as color.
		/// </summary>
		private static readonly List<string> Colorants = new List<string>
		{
			"RED",
			"GREEN",
			"BLUE",
			"CYAN",
			"MAGENTA",
			"YELLOW"
		};

		private static bool DetectByMeters(AssetDataBinder data)
		{
			return data.Get<int>("Asset.Meters.LifeCountColor") > 0 ||
				data.Get<int>("Asset.Meters.PrintCountColor") > 0 ||
				data.Get<int>("Asset.Meters.CopyCountColor") > 0;
		}

		private static bool DetectByModel(AssetDataBinder data)
		{
			return (data.Get<string>("Asset.Model") ?? string.Empty).Like("*COLOR*");
		}

		private static bool DetectByProcessColorants(AssetDataBinder data)
		{
			// More than one process colorant counts as color; a count of one, or a missing value,
			// does not.
			return data.Get<int>("$prtMarkerProcessColorants") > 1;
		}

		private static bool DetectBySupplies(AssetDataBinder data)
		{
			bool isColored = false;
			DataTable supplies = data.Get<DataTable>("Asset.Supplies.Supply");
			if (supplies != null)
			{
				foreach (DataRow row in supplies.AsEnumerable())
				{
					// Generally speaking, Color printer will uniquely show one instance of the
					// toner color such as Cyan and one instance of black but a mono
					// printers will only have a single supply listed for black
					string colorant = row["Colorant"] as string ?? string.Empty;
					// Colorant is uppercased with the invariant culture, so Cyan and cyan both
					// match.
					if (Colorants.Contains(colorant.ToUpperInvariant()))
					{
						isColored = true;
						break;
					}
				}
			}
			return isColored;
		}

		public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
		{
			AssetDataBinder data = new AssetDataBinder(assetData, assetDataCollectedSoFar);
			bool colorSupported = data.Get<bool>("Asset.ColorSupported");

			// Each test runs only while colorSupported is still false, so once one returns true
			// the later, broader guesses are skipped.
			if (!colorSupported)
				colorSupported = DetectByProcessColorants(data);
			if (!colorSupported)
				colorSupported = DetectBySupplies(data);
			if (!colorSupported)
				colorSupported = DetectByMeters(data);
			if (!colorSupported)
				colorSupported = DetectByModel(data);

			IMutableAssetData mutatedAssetData = new AssetData();
			mutatedAssetData["Asset.ColorSupported"] = colorSupported;
			if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
				SnmpAssetDataOIDSubscriber.PublishEvent("InstructionProcessed", new AssetCollectDebugEventArgs("ColorDetectionProcessor", GetHashCode().ToString()));
			return mutatedAssetData;
		}

		public XElement XmlDocumentation =>
			XmlDocumentationExtensions.XmlDocumentationElement("ColorDetection")
				.XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
				.XmlDocumentationAdd(new XElement("Description",string.Format("Determines color support based on model, colorant, meter, and supply information when available.")));
	}
}
