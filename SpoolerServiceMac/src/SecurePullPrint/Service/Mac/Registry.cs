/*
 * Implements IRegistry on macOS over the shared KeyValueStorage instance, with many members fixed
 * to constants. Stored values are read on every access, so they reflect Reload without a new
 * object. Integers fall back to defaults when missing or unparsable, and flags are true only for
 * the exact string "True". PublicApis is rebuilt on each access from a '|' separated list of
 * name=url pairs. In serverless mode, that list is replaced by entries derived from the serverless
 * URL.
 */
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SecurePullPrint.Service.Mac
{
	public class Registry : IRegistry
	{
		/// <summary>
		/// Used when BpWebSocketPort is missing or is not an integer.
		/// </summary>
		private const int DefaultBpSocketPort = 7777;

		private KeyValueStorage storage;

		public bool PrintServerHostSecureQueue => false;

		public string BlueprintMachineGuid => storage.ReadString(StorageType.Machine, "MachineGuid");

		public string OperatingMode => storage.ReadString(StorageType.Machine, "OperatingMode");

		public string BpServerlessUrl => storage.ReadString(StorageType.Machine, "BpServerlessUrl");

		public int BpWebSocketPort
		{
			get
			{
				if (!int.TryParse(storage.ReadString(StorageType.Machine, "BpWebSocketPort"), out var port))
				{
					return DefaultBpSocketPort;
				}
				return port;
			}
		}

		/// <summary>
		/// Both mode checks are exact, case-sensitive comparisons against the stored OperatingMode.
		/// </summary>
		public bool IsBlueprintMode => OperatingMode == "Blueprint";

		public bool IsBlueprintServerlessMode => OperatingMode == "BlueprintServerless";

		public bool IsBlueprintServerlessCopyMode => false;

		public bool IsBlueprintAuthenticateUsersEnabled => IsBlueprintServerlessMode;

		public string CustomizedDomain => LocalConfig.Current.CustomizedDomain;

		public bool IsPrintServer => false;

		public bool PrintServerAsConnector => false;

		public bool WfhModeEnabled => false;

		public Dictionary<string, string> PublicApis => ReadPublicApis();

		public bool EnforceCertificateValidation => storage.ReadString(StorageType.Machine, "EnforceCertificateValidation") == "True";

		/// <summary>
		/// Read through the overload without a StorageType, unlike most keys here.
		/// </summary>
		public bool ProxyBypassEnabled => storage.ReadString("ProxyBypassEnabled") == "True";

		public string ProxyUrl
		{
			get
			{
				string proxyUrl = storage.ReadString(StorageType.Machine, "ProxyUrl");
				// An empty stored value becomes null, so callers only need to test for null.
				if (!string.IsNullOrEmpty(proxyUrl))
				{
					return proxyUrl;
				}
				return null;
			}
		}

		public string DefaultDataPrivacyRegion => storage.ReadString(StorageType.Machine, "DefaultDataPrivacyRegion");

		public string SecurePrinterName => storage.ReadString(StorageType.Machine, "SecurePrinterName");

		public string ProxyUsername => storage.ReadString(StorageType.Machine, "ProxyUsername");

		public string ProxyPassword => storage.ReadString(StorageType.Machine, "ProxyPassword");

		public string GarnoDorAppDataPath => storage.ReadString(StorageType.Machine, "ApplicationDataPath");

		public bool LogsIncludeVerbose => false;

		public int SettingsUpdateFrequencyOverrideMins
		{
			get
			{
				if (!int.TryParse(storage.ReadString(StorageType.Machine, "SettingsUpdateFrequencyOverrideMins"), out var mins))
				{
					return 0;
				}
				return mins;
			}
		}

		public int OfflineModeCacheTimeoutOverrideSecs
		{
			get
			{
				// "0" is passed as the read default. Unparsable text also yields 0.
				if (!int.TryParse(storage.ReadString("OfflineModeCacheTimeoutOverrideSecs", "0"), out var secs))
				{
					return 0;
				}
				return secs;
			}
		}

		public string GarnoDorUiAppPath => Path.Combine(KeyValueStorage.BaseInstallPath,"GarnoDor", "garnodor-ui.app/Contents/Resources/app");

		public Registry()
		{
			storage = KeyValueStorage.Instance;
		}

		public void Reload()
		{
			storage.Reload();
		}

		public bool IsPrintingOverHttpDisabled(string userSid = "S-1-5-21-230075819-566424420-3959479574-1495")
		{
			return storage.ReadString(StorageType.Machine, "IsPrintingOverHttpDisabled") == "True";
		}

		public bool IsIppClientDisabled()
		{
			return false;
		}

		public void WriteJobTcpPortForPortMonitor(int port)
		{
			storage.WriteString(StorageType.Machine, "JobTcpPortForPortMonitor", port.ToString());
		}

		public void WriteListeningPortForClients(int port)
		{
			storage.WriteString(StorageType.Machine, "ListeningPortForClients", port.ToString());
		}

		public string GetCurrentUsersLocale()
		{
			return storage.ReadString(StorageType.Machine, "CurrentUsersLocale");
		}

		public void SetCurrentUsersLocale(string locale)
		{
			storage.WriteString(StorageType.Machine, "CurrentUsersLocale", locale);
		}

		public string GetAgentVersion()
		{
			return KeyValueStorage.Instance.ReadString("ClientVersion", "");
		}

		private Dictionary<string, string> ReadPublicApis()
		{
			Logger.Log("[Registry.ReadPublicApis] Parsing PublicApis");
			Dictionary<string, string> publicApis = new Dictionary<string, string>();
			string publicApisRaw = storage.ReadString(StorageType.Machine, "PublicAPIs");
			if (publicApisRaw != null)
			{
				publicApis = (from api in publicApisRaw.Split('|')
					where api.Contains("=")
					select api.Split('=')).ToDictionary((string[] parts) => parts[0], (string[] parts) => parts[1]);
			}
			// Serverless mode discards whatever was parsed above.
			if (IsBlueprintServerlessMode)
			{
				publicApis = FakePublicApis(BpServerlessUrl, BpWebSocketPort);
			}
			return publicApis;
		}

		private static Dictionary<string, string> FakePublicApis(string serverlessUrl, int webSocketPort)
		{
			Uri uri = new Uri(serverlessUrl);
			return new Dictionary<string, string>
			{
				{
					"GarnoDorSrApi",
					serverlessUrl
				},
				{
					"SecurePrintDashboardApi",
					serverlessUrl
				},
				{
					"CloudConnector",
					$"wss://{uri.Host}:{webSocketPort}/CloudConnector"
				},
				{
					"LoginApi",
					"https://" + uri.Host + "/login"
				}
			};
		}
	}
}
