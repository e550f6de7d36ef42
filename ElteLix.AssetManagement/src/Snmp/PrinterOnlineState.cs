/*
 * Decides whether a printer is online by running the "Printer Online State" collector profile
 * against an asset. It then matches the collected device status, printer status and detected error
 * state against an ordered rule list. The single-asset overloads all lead to one path, and the
 * provider overloads run the same check in parallel over a provider's assets. IsOnline merges the
 * collected data, takes the first matching rule's availability, and writes that state, or the
 * exception as Faulted, into the asset's data. The rule list is built once, from an override XML
 * file in the application data directory or from a default rules string.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Resources;
using _PARMS = ElteLix.AssetManagement.Configuration.AssetManagementConfiguration;

namespace ElteLix.AssetManagement.Snmp
{
	public partial class PrinterOnlineState
	{
		/// <summary>
		/// Key under which IsOnline stores the resulting OnlineState in the asset's data; the
		/// Faulted key below holds the exception when collection or rule evaluation throws.
		/// </summary>
		public const string Online  = "Asset.Status.OnlineState";
		public const string Faulted = "Asset.Status.Faulted";

		/// <summary>
		/// Private, so instances come only from the GetOnlineState overloads, each pairing the
		/// asset with the state IsOnline computed for it.
		/// </summary>
		PrinterOnlineState(IAsset asset, OnlineState state)
		{
			Asset = asset;
			State = state;
		}

		public IAsset Asset { get; private set; }

		public OnlineState State { get; private set; }

		#region Single Asset based functionality

		// 1.	PrinterOnlineState GetOnlineState (str network_address);
		// 2.	PrinterOnlineState GetOnlineState (str network_address, SnmpConfiguration snmpConfiguration);
		// 3.	PrinterOnlineState GetOnlineState (IAsset asset);
		// 4.	PrinterOnlineState GetOnlineState (IAsset asset, SnmpConfiguration snmpConfiguration);

		// 1.
		public static PrinterOnlineState GetOnlineState(string networkAddress)
		{ 
			// A null configuration reaches GetConfiguration, which returns null, and that null is
			// handed to the collector as is.
			return GetOnlineState(networkAddress, null);
		}

		// 2.
		public static PrinterOnlineState GetOnlineState(string networkAddress, ISnmpConfiguration snmpConfiguration)
		{
			// Rejects a null or empty address before it is wrapped in a new Asset, whose Data
			// IsOnline then fills and which callers read back through the result's Asset property.
			ArgumentValidator.ValidateArgumentNotNullOrEmpty("networkAddress", networkAddress);

			return GetOnlineState(new Asset.Asset(networkAddress), snmpConfiguration);
		}

		// 3.
		public static PrinterOnlineState GetOnlineState(IAsset asset)
		{
			return GetOnlineState(asset, null);
		}

		// 4.
		public static PrinterOnlineState GetOnlineState(IAsset asset, ISnmpConfiguration snmpConfiguration)
		{
			ArgumentValidator.ValidateArgumentNotNull("asset", asset);

			// The profile is looked up by name on every call here, whereas the provider overload
			// looks it up once for the whole batch.
			return new PrinterOnlineState(asset, IsOnline(AssetDataCollectorProfileFactory.Factory.Profile("Printer Online State"),
			                                              asset, GetConfiguration(snmpConfiguration)));
		}

		#endregion Single Asset based functionality

		#region AssetProvider based functionality

		// 1.	IEnumerable<PrinterOnlineState> GetOnlineState (IAssetProvider assets);
		// 2.	IEnumerable<PrinterOnlineState> GetOnlineState (IAssetProvider assets, SnmpConfiguration snmpConfiguration);

		// 1.
		public static IEnumerable<PrinterOnlineState> GetOnlineState(IAssetProvider assetProvider)
		{
			return GetOnlineState(assetProvider, null);
		}

		// 2.
		public static IEnumerable<PrinterOnlineState> GetOnlineState(IAssetProvider assetProvider,
		                                                             ISnmpConfiguration snmpConfiguration)
		{
			ArgumentValidator.ValidateArgumentNotNull("assetProvider", assetProvider);

			// Configuration and profile are resolved once and shared by all parallel workers; each
			// worker writes only to its own asset's Data.
			IAssetManagementConfiguration
				configuration = GetConfiguration(snmpConfiguration);
			var assetDataCollectorProfile = AssetDataCollectorProfileFactory.Factory.Profile("Printer Online State");

			// Runs at most ConcurrencyLimit checks at a time; ToList forces every device to be
			// queried before returning instead of on enumeration. Without AsOrdered, results may
			// come back in a different order than the provider's.
			return assetProvider.AsParallel()
			                    .WithDegreeOfParallelism(_PARMS.Default.CollectionSettings.ConcurrencyLimit)
			                    .Select(asset => new PrinterOnlineState(asset, IsOnline(assetDataCollectorProfile, asset, configuration))).ToList();
		}

		#endregion AssetProvider based functionality

		#region Utility Methods

		/// <summary>
		/// Returns null when no SNMP settings are given; otherwise clones the default configuration
		/// and replaces only its SNMP part, so the shared default object is left unchanged.
		/// </summary>
		static IAssetManagementConfiguration GetConfiguration(ISnmpConfiguration snmpConfiguration)
		{
			MutableAssetManagementConfiguration configuration = null;

			if (snmpConfiguration != null)
			{
				configuration = _PARMS.Default.Clone();
				configuration.SnmpConfiguration = new MutableSnmpConfiguration(snmpConfiguration);
			}
			return configuration;
		}

		static OnlineState IsOnline(IAssetDataCollectorProfile assetDataCollectorProfile, IAsset asset, IAssetManagementConfiguration configuration)
		{
			ArgumentValidator.ValidateArgumentNotNull("assetDataCollectorProfile", assetDataCollectorProfile);
			ArgumentValidator.ValidateArgumentNotNull("asset", asset);

			// Stays Unknown only if no exception occurs and no rule assigns a value, which cannot
			// happen since ApplyRules always returns the fallback rule's state.
			OnlineState onlineState = OnlineState.Unknown;
			IMutableAssetData assetData = new AssetData();

			try
			{
				// The collector runs against a one-asset provider, and its output is merged into a
				// fresh data bag, so the rules see only newly collected values, not the asset's
				// earlier Data.
				AssetDataExtensions.Merge(
					assetData,
					assetDataCollectorProfile.Collect(new AssetProvider(new[] { asset }), configuration, null));

				onlineState = PrinterAvailabilityRules.Instance.ApplyRules(new PrinterDataLoader(assetData));
			}
			catch (Exception ex)
			{
				Logger.Log("[PrinterOnlineState.IsOnline] Error collecting status data from device, state is Faulted '{0}'",
				           ex.Message);
				// Partially merged data is discarded, so on failure only the Faulted exception and
				// the Online state reach the asset.
				assetData = new AssetData();
				onlineState = OnlineState.Faulted;
				AssetDataExtensions.AddValue(assetData,
				                             PrinterOnlineState.Faulted,
				                             ex);
			}

			// Runs on both the success and failure paths, so the asset always carries the Online
			// key after a check.
			AssetDataExtensions.AddValue(assetData, Online,  onlineState);
			asset.Data = AssetDataExtensions.Merge(assetData, asset.Data);

			return onlineState;
		}

		/// <summary>
		/// Read-only view of the three status values the rules test; a null member means the value
		/// was not present in the collected data, which the log text shows as NULL.
		/// </summary>
		private interface IPrinterData
		{
			AssetDataEnums.DeviceStatus? DeviceStatus { get; }
			AssetDataEnums.PrinterStatus? PrinterStatus { get; }
			AssetDataEnums.PrinterDetectedErrorState? PrinterDetectedErrorState { get; }
			string LogDescription { get; }
		}

		private partial class PrinterDataLoader : IPrinterData
		{
			AssetDataEnums.DeviceStatus? IPrinterData.DeviceStatus { get { return deviceStatus; } }
			AssetDataEnums.PrinterStatus? IPrinterData.PrinterStatus { get { return printerStatus; } }
			AssetDataEnums.PrinterDetectedErrorState? IPrinterData.PrinterDetectedErrorState { get { return printerDetectedErrorState; } }

			private AssetDataEnums.DeviceStatus?		deviceStatus;
			private AssetDataEnums.PrinterStatus?		printerStatus;
			private AssetDataEnums.PrinterDetectedErrorState?	printerDetectedErrorState;

			public string			LogDescription { get; private set; }

			public PrinterDataLoader(IAssetData assetData)
			{
				deviceStatus             = GetValue<AssetDataEnums.DeviceStatus>(assetData, "Asset.Status.DeviceStatus");
				printerStatus            = GetValue<AssetDataEnums.PrinterStatus>(assetData, "Asset.Status.PrinterStatus");
				printerDetectedErrorState= GetValue<AssetDataEnums.PrinterDetectedErrorState>(assetData, "Asset.Status.ErrorState");

				// Printed beside the matched rule's description by ApplyRules, so both use the
				// same field order.
				LogDescription = string.Format("hrDeviceStatus={0}, hrPrinterStatus={1}, hrPrinterErrorDetectedState={2}",
					                   (object)deviceStatus ?? "NULL",
					                   (object)printerStatus ?? "NULL",
					                   (object)printerDetectedErrorState ?? "NULL"
				                   );
			}
		}

		/// <summary>
		/// One row of the rule table: three predicates that must all hold, plus the availability
		/// returned when they do.
		/// </summary>
		private class PrinterAvailabilityRule
		{
			public OnlineState Availability { get; private set; }

			Func<AssetDataEnums.DeviceStatus?,              bool> deviceStatusRule;
			Func<AssetDataEnums.PrinterStatus?,             bool> printerStatusRule;
			Func<AssetDataEnums.PrinterDetectedErrorState?, bool> printerDetectedErrorStateRule;

			public string LogDescription	{ get; private set; }

			public PrinterAvailabilityRule(
				Func<AssetDataEnums.DeviceStatus?,              bool> deviceStatusRule,
				Func<AssetDataEnums.PrinterStatus?,             bool> printerStatusRule,
				Func<AssetDataEnums.PrinterDetectedErrorState?, bool> printerDetectedErrorStateRule,
				OnlineState availability,
				string logDescription)
			{
				this.deviceStatusRule = deviceStatusRule;
				this.printerStatusRule = printerStatusRule;
				this.printerDetectedErrorStateRule = printerDetectedErrorStateRule;

				Availability = availability;

				LogDescription = logDescription;
			}

			#region XML Rule data
			/// <summary>
			/// Keywords accepted in the rule XML, compared ignoring case; any other text is read as
			/// a number.
			/// </summary>
			private const string Any =  "ANY";
			private const string NotNull = "NOTNULL";
			private const string Null = "NULL";
			private const string Offline = "OFFLINE";
			private const string Online = "ONLINE";

			public PrinterAvailabilityRule(XmlNode source)
			{
				// SelectSingleNode returns null for a missing child, so each Rule node needs
				// hrDeviceStatus, hrPrinterStatus, hrPrinterDetectedErrorState and Availability
				// children, or reading InnerText throws.
				var hrDeviceStatusAtt = source.SelectSingleNode("hrDeviceStatus").InnerText;

				if (string.Compare(hrDeviceStatusAtt, NotNull, StringComparison.OrdinalIgnoreCase) == 0)
				{
					deviceStatusRule = ds => ds != null;
				}
				else if (string.Compare(hrDeviceStatusAtt, Any, StringComparison.OrdinalIgnoreCase) == 0)
				{
					deviceStatusRule = ds => true;
				}
				else if (string.Compare(hrDeviceStatusAtt, Null, StringComparison.OrdinalIgnoreCase) == 0)
				{
					deviceStatusRule = ds => ds == null;
				}
				else
				{
					// Non-keyword text must be a decimal integer; int.Parse throws on anything
					// else, and the value is cast to the enum without a range check.
					var  required    = (AssetDataEnums.DeviceStatus)int.Parse(hrDeviceStatusAtt);
					deviceStatusRule = ds => ds == required;
				}

				var hrPrinterStatusAtt = source.SelectSingleNode("hrPrinterStatus").InnerText;

				if (string.Compare(hrPrinterStatusAtt, NotNull, StringComparison.OrdinalIgnoreCase) == 0)
				{
					printerStatusRule = ps => ps != null;
				}
				else if (string.Compare(hrPrinterStatusAtt, Any, StringComparison.OrdinalIgnoreCase) == 0)
				{
					printerStatusRule = ps => true;
				}
				else if (string.Compare(hrPrinterStatusAtt, Null, StringComparison.OrdinalIgnoreCase) == 0)
				{
					printerStatusRule = ps => ps == null;
				}
				else
				{
					var  required     = (AssetDataEnums.PrinterStatus)int.Parse(hrPrinterStatusAtt);
					printerStatusRule = ps => ps == required;
				}

				// The error state is treated as a bit mask. A second character of 'x' selects base
				// 16, so "0x06" parses as 6, while "6" is read as decimal.
				var    pdesNode   = source.SelectSingleNode("hrPrinterDetectedErrorState");
				string pdesValue  = pdesNode.InnerText;
				if (string.Compare(pdesValue, NotNull, StringComparison.OrdinalIgnoreCase) == 0)
				{
					printerDetectedErrorStateRule = peds => peds != null;
				}
				else if (string.Compare(pdesValue, Any, StringComparison.OrdinalIgnoreCase) == 0)
				{
					printerDetectedErrorStateRule = peds => true;
				}
				else if (string.Compare(pdesValue, Null, StringComparison.OrdinalIgnoreCase) == 0)
				{
					printerDetectedErrorStateRule = peds => peds == null;
				}
				else
				{
					// The optional type attribute picks how the mask is compared; absent or
					// unrecognised means exact equality.
					var    typeAttNode = pdesNode.Attributes.GetNamedItem("type");
					var    states      =
						(AssetDataEnums.PrinterDetectedErrorState)Convert.ToInt32(pdesValue, pdesValue.Length > 1 && pdesValue[1] == 'x' ? 16 : 10);
					string comparison  = typeAttNode != null ? typeAttNode.InnerText : string.Empty;

					if      (string.Compare(comparison, "OR", StringComparison.OrdinalIgnoreCase) == 0)
					{
						// OR matches when any bit is shared. With states 0x06, a reported 0x02
						// matches OR, fails AND (0x02 != 0x06) and fails NOT. All three reject
						// null.
						printerDetectedErrorStateRule = peds => peds != null && (peds & states) != 0;
					}
					else if (string.Compare(comparison, "AND", StringComparison.OrdinalIgnoreCase) == 0)
					{
						printerDetectedErrorStateRule = peds => peds != null && (peds & states) == states;
					}
					else if (string.Compare(comparison, "NOT", StringComparison.OrdinalIgnoreCase) == 0)
					{
						printerDetectedErrorStateRule = peds => peds != null && (peds & states) == 0;
					}
					else
					{
						// Exact equality; a null reported value never equals a parsed mask.
						printerDetectedErrorStateRule = peds => peds == states;
					}

					// Prefixes the comparison to the logged value, for example "OR 0x06".
					if (!string.IsNullOrEmpty(comparison))
					{
						pdesValue = comparison + " " + pdesValue;
					}
				}

				string availabilityValue = source.SelectSingleNode("Availability").InnerText;
				// The text must name an OnlineState member, matched ignoring case; other text
				// makes Enum.Parse throw.
				Availability = (OnlineState)(Enum.Parse(typeof (OnlineState), availabilityValue, true) ?? OnlineState.Unknown);

				LogDescription = string.Format("hrDeviceStatus={0}, hrPrinterStatus={1}, hrPrinterErrorDetectedState={2}",
				                               hrDeviceStatusAtt,
				                               hrPrinterStatusAtt,
				                               pdesValue
				                           );
			}
			#endregion XML Rule Data
			/// <summary>
			/// The &amp;&amp; operator stops at the first predicate that fails, so a rule matches
			/// only when all three fields pass.
			/// </summary>
			public bool IsMatch(IPrinterData data)
			{
				return deviceStatusRule(data.DeviceStatus) &&
				       printerStatusRule(data.PrinterStatus) &&
				       printerDetectedErrorStateRule(data.PrinterDetectedErrorState);
			}

			// fallback rule for when there are no other matches
			public static PrinterAvailabilityRule Unknown = new PrinterAvailabilityRule(
				ds => true, ps => true, pdes => true,
				OnlineState.Unknown, "Not matching any rule, unknown state");
		}

		/// <summary>
		/// Evaluated in list order and first match wins, so rule order in the XML sets precedence.
		/// </summary>
		private class PrinterAvailabilityRules : List<PrinterAvailabilityRule>
		{
			/// <summary>
			/// Created once on first use of this type, so the rules file is read only once per
			/// process and changes later need a restart.
			/// </summary>
			public static readonly PrinterAvailabilityRules Instance = new PrinterAvailabilityRules();

			public OnlineState ApplyRules(IPrinterData data)
			{
				// When no rule matches, the static Unknown rule supplies OnlineState.Unknown and
				// its own log text.
				var matchingRule = this.FirstOrDefault( rule => rule.IsMatch(data) ) ?? PrinterAvailabilityRule.Unknown;

				Logger.Log("[ApplyRules] Printer state [{0}] matched rule [{1}]; Availability is '{2}'",
				           data.LogDescription,
				           matchingRule.LogDescription,
				           matchingRule.Availability);

				return matchingRule.Availability;
			}

			// XML rules stuff
			const string PrinterAvailabilityNodeName = "PrinterAvailability";
			const string RuleNodeName = "Rule";

			void LoadRules(XmlNode config)
			{
				// Accepts either the PrinterAvailability element itself or any node containing it,
				// taking the first descendant of that name in document order.
				var rulesNode = string.Compare(config.Name, PrinterAvailabilityNodeName, StringComparison.OrdinalIgnoreCase) == 0
					                ? config
									: config.SelectSingleNode("descendant::" + PrinterAvailabilityNodeName);

				// Only child elements named Rule become rules, added in document order; other
				// children such as comments are skipped.
				foreach ( XmlNode ruleNode in rulesNode.ChildNodes)
				{
					if (string.Compare(ruleNode.Name, RuleNodeName, StringComparison.OrdinalIgnoreCase) == 0)
					{
						Add(new PrinterAvailabilityRule(ruleNode));
					}
				}
			}

			string AvailabilityRulesFilename()
			{
				return Path.Combine(_PARMS.ApplicationDataDirectory, "ElteLix.AssetManagement.PrinterAvailabilityRules.xml");
			}

			/// <summary>
			/// FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
			/// missing override file falls through to the default rules.
			/// </summary>
			PrinterAvailabilityRules()
			{
				var xml = new XmlDocument();

				try
				{
					xml.Load(AvailabilityRulesFilename());

					Logger.Log("[PrinterAvailabilityRules] Using rules from override file");
				}
				catch (IOException)
				{
					Logger.Log("[PrinterAvailabilityRules] No rules override file found, using default rules");

					xml.LoadXml(Strings.DefaultPrinterAvailabilityRules);
				}
				catch (XmlException ex)
				{
					Logger.LogError(ex, "[PrinterAvailabilityRules] Cannot parse rules file, using default rules");

					// Clears anything left by the failed load before the default rules are parsed
					// into the same document.
					xml.RemoveAll();
					xml.LoadXml(Strings.DefaultPrinterAvailabilityRules);
				}

				LoadRules(xml);
			}
		}


		#endregion Utility Methods
	}
}
