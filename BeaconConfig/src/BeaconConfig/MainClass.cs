using System;
using System.IO;
using System.Net;
using AppKit;
using Foundation;
using ElteLix.Library;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Registration;
using PrintAgentConfiguration = ElteLix.PrintAgent.PrintAgentConfiguration;

namespace BeaconConfig
{
	class MainClass
	{
		public static PrintAgentConfiguration.Options options { get; set; }

		static void Main(string[] args)
		{
			NSApplication.Init();
			using (LoggingHelper.InitLogging("GarnoDorConfig"))
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

				Initialize();

				// Check if any of the CLI options are being used
				options = PrintAgentConfiguration.Options.ParseArgs(args);
				if (options.showHelp)
				{
					PrintAgentConfiguration.Options.ShowHelp();
					Environment.Exit(0);
				}

				// Check if the configFolder has been specified
				if (!string.IsNullOrEmpty(options.configFolder))
				{
					var setupFile = Path.Combine(options.configFolder, "Setup.ini");
					if (File.Exists(setupFile))
					{
						Logger.Log("[MainClass.Main] Loading Setup file '" + setupFile + "'");
						InstallConfig.ReadInstallSetupFile(setupFile);
					}

					if (LocalConfig.Current.IsBlueprintOperatingMode())
					{
						LocalConfig.Current.SaveServerDetails();
						Environment.Exit(0);
					}

					// Check if this is a blueprint-Serverless environment
					if (LocalConfig.Current.IsBlueprintServerlessOperatingMode())
					{
						LocalConfig.Current.SaveServerDetails();

						bool success = TestServerlessServer(args);

						Environment.Exit(success ? 0: 1);
					}

					// Check if this is an in-line registration
					if (PrintAgentConfiguration.Registration.Register(options))
						Environment.Exit(0);
				}

				if (options.stashReg != null)
				{
					var success = PrintAgentConfiguration.StashRegistration.Stash(options.stashReg);
					if (!options.dontStartServices)
					{
						PrintAgentConfiguration.Services.RestartServices();
					}
					Environment.Exit(success ? 0: 1);
				}

				if (options.switchReg != null)
				{
					// Always reset the stash when switching registration to force a reset of the auth token
					PrintAgentConfiguration.StashRegistration.Stash(null);
					var success = PrintAgentConfiguration.StashRegistration.ApplyStash(options.switchReg);
					if (!options.dontStartServices)
					{
						PrintAgentConfiguration.Services.RestartServices();
					}
					Environment.Exit(success ? 0: 1);
				}

				if (options.clearReg)
				{
					var success = PrintAgentConfiguration.StashRegistration.ClearRegistration();
					if (!options.dontStartServices)
					{
						PrintAgentConfiguration.Services.RestartServices();
					}
					Environment.Exit(success ? 0: 1);
				}

				// Main entry point
				if (!options.runSilent)
					NSApplication.Main(args);
				else
					Environment.Exit(1);
			}
		}

		private static void Initialize()
		{
			// Used to store values in UserDefaults
			LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
			LocalConfig.Current.PrintAgentType = ElteLix.PrintAgent.Contracts.PrintAgentType.Mac;

			SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreateGarnoDorMachinePassword;

			// Initialize the Interop.AssetManagement settings
			ElteLix.PrintAgent.Interop.AssetManagement.InitializeSettings();

			PCInfo.OSPlatFormStringRetriver = MacHelper.GetOSPlatformString;
		}

		// Tests that the serverless server and the server URL are reachable
		static bool TestServerlessServer(string[] args)
		{
			var testUrl = "";
			var errorMessageFormat = "Error when contacting Serverless URL {0}.\r Error: '{1}'\r";

			try
			{
				// Spin off the dummy cert validation so that testing isn't diabled
				if (!LocalConfig.Current.EnforceCertificateValidation)
				{
					ServicePointManager.ServerCertificateValidationCallback = (_, __, ___, ____) =>
					{
						return true;
					};
				}

				//
				// Test the Serverless connection
				//

				// Create the WebRequest object
				testUrl = LocalConfig.Current.BpServerlessUrl;

				// Update BP 6.0 garnodorsrapi to the new endpoint
				var request = testUrl.Replace("garnodorsrapi", "printAgentCommunication/ping");
				Logger.Log("Test Serverless Server '" + request + "'...");

				// Initiate the connection
				using (var response = WebRequest.Create(request).GetResponse())
				{
				}

				//
				// Test if the BP server is reachable from the print servers.
				// This is necessary for driver updating and serverless mode.
				//
				errorMessageFormat = "Error when contacting ServerURL {0}.\r Error: '{1}'\r";
				testUrl = LocalConfig.Current.ServerUrl;

				// Create the WebRequest object
				request = testUrl + "/eltelix/agentcontroller.svc/printAgentCommunication/ping";
				Logger.Log("Test Bp Server Url '" + request + "'...");

				// Initiate the connection
				using (var response = WebRequest.Create(request).GetResponse())
				{
				}

				return true;
			}
			catch (Exception e)
			{
				var errorMessage = string.Format(errorMessageFormat, testUrl, e.Message);

				errorMessage += "\rPossible reasons for this are:\r(1) URL is incorrect\r(2) Host machine is not running" +
					"\r(3) Blueprint Service(s) not running on Server\r(4) Blueprint 5.2 Service Pack 4 or higher not applied to Server" +
					"\r(5) SSL certificate issues. (If using HTTPS)";
				Logger.LogError(e, errorMessage);

				if (!options.runSilent)
				{
					var alert = new NSAlert();
					alert.MessageText = errorMessage;
					alert.AlertStyle = NSAlertStyle.Critical;
					alert.AddButton("Ok");

					NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
					alert.RunModal();
				}
			}
			return false;
		}
	}
}
