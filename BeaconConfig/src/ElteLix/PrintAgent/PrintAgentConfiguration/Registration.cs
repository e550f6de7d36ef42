/*
 * Registers the agent from an InstallConfig.ini in the configured folder. It reads the file,
 * fetches the public API configuration, saves keys and server details, and then reports the agent
 * to the server. It returns true only when that report succeeds; a missing file, a missing
 * registration or any exception gives false.
 */
using System;
using System.IO;
using System.Linq;

using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Registration;

namespace ElteLix.PrintAgent.PrintAgentConfiguration
{
    public static class Registration
	{
		/// <summary>
		/// Read registration details for previous registration
		/// </summary>
		/// <param name="options"></param>
		/// <returns></returns>
		public static bool Register(Options options)
		{
			try
			{
				// Prepare file path
				var installConfigFile = Path.Combine(options.configFolder, "InstallConfig.ini");

				// A missing file is logged as a warning and yields false; so does a null
				// configFolder, since Path.Combine throws and the catch below handles it.
				if (File.Exists(installConfigFile))
				{
					Logger.Log($"[MainClass.Register] Loading InstallConfig file '{installConfigFile}'");

					// read file
					InstallConfig.ReadInstallConfigFile(installConfigFile, true, out var registration);
					// A file without a usable registration falls to the empty branch and returns
					// false without logging anything.
					if (registration != null && registration.IsRegistered)
					{
						Logger.Log($"[MainClass.Register] InstallConfig successfully loaded. ServerUrl and client credentials saved.");

						// Get API configurations from the server.
						LocalConfig.Current.PublicApis = AgentRegistration.GetPublicApis(out var errMessage, null);
						// An API fetch failure throws before SaveKeys, so no keys or server
						// details are saved; the catch below logs it a second time and returns
						// false.
						if (errMessage != null)
						{
							var strError = "[MainClass.Register] Failed to retrieve API configuration from the server. " + errMessage.UserMessage;
							Logger.LogError("[MainClass.Register] " + strError);
							throw new InvalidOperationException("Failed to retrieve API configuration from the server. " + errMessage.UserMessage);
						}

						// Update and Report agent registration
						registration.SaveKeys();
						LocalConfig.Current.SaveServerDetails();
						// Keys and server details are already saved at this point, so a failed
						// report leaves them in place and only the return value shows the failure.
						if (registration.ReportAgent(out var otherErrMessage))
						{
							Logger.Log($"[MainClass.Register] Successfully reported agent to the Beacon server");
							return true;
						}
						else
						{
							var userMessage = otherErrMessage == null ? "<no user message>" : otherErrMessage.UserMessage;
							Logger.LogWarning($"[MainClass.Register] Failed reporting error. '{userMessage}'");

							return false;
						}
					}
					else
					{
						// Registration is missing
					}
				}
				else
				{
					Logger.LogWarning($"[MainClass.Register] InstallConfig file not found '{installConfigFile}'");
				}
			}
			catch (Exception e)
			{
				Logger.LogError($"[MainClass.Register] Exception: {e}");
			}
			return false;
		}
	}
}
