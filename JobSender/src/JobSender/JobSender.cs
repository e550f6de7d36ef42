/*
 * Carries out each agent command for the command-line entry point: reporting agent status,
 * refreshing and saving settings, posting one print job or the saved and offline job backlog,
 * checking registration, and applying remote logging and spooler-daemon settings. PostJob reads
 * the job and printer XML files and builds a Job. A chain of skip checks then sends the job to the
 * secure-print service, to the normal job-posting path, or nowhere. All of these methods read
 * shared settings through SettingsManager.Instance, which Main fills from the local cache before
 * calling them. Daemon control runs launchctl through MacHelper.ExecuteCmd with dontThrow set, so
 * command failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using ElteLix.PrintAgent.AgentStatus;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Registration;

namespace ElteLix.PrintAgent.JobSender
{
	static class JobSender
	{
		/// <summary>
		/// Main returns right after this call, so no other command runs when this one is requested.
		/// </summary>
		public static void SendUninstalledStatus()
		{
			AgentStatus.AgentStatus.ReportAgent("Uninstalled");
		}

		public static void SendHealthReport()
		{
			// Reports agent status with both arguments null, then tries to post the offline
			// backlog; the returned flag is only logged and changes nothing else.
			AgentStatus.AgentStatus.ReportAgent(null, null);
			bool postedAllOfflineJobs = JobPosting.PostOfflineJobs();
			Logger.LogVerbose($"[JobSender.SendHealthReport] offline jobs depleted: {postedAllOfflineJobs}");
		}

		public static void FetchSettings()
		{
			SettingsManager.Instance.RefreshSettings();
			SnmpConfigurationsManager.Instance.RefreshSettings();
			// Order matters: WriteSettings serializes whatever SettingsManager holds at that
			// moment, so it must come after both RefreshSettings calls.
			WriteSettings();

			AgentRegistration.SyncPublicApisNoThrow();
			Logger.Log("[JobSender.FetchSettings] Settings successfully fetched and saved.");
		}

		/// <summary>
		/// Checks run in a fixed order, and each early return drops the job with only a log line:
		/// agent not enabled (before the files are even read), destination type Ignore, then a
		/// document name ending in " (P)". Secure-print jobs are posted before the
		/// DisableDirectReporting check, so that setting never blocks them.
		/// </summary>
		public static void PostJob(string jobXmlFile, string printerXmlFile)
		{
			Logger.Log($"[JobSender.PostJob] Job arrived for posting...");
			Settings settings = SettingsManager.Instance.Settings;
			bool includeDiagnosticDetail = settings.JobTracking.IncludeDiagnosticDetail;
			DocumentNameMappings? documentNameMappings = settings.ApplicationTracking?.DocumentNameMappings;

			if (settings.DesiredAgentState != Contracts.AgentSettings.DesiredAgentState.Enabled)
			{
				Logger.Log($"[JobSender.PostJob] Agent is not enabled, job will not post to server.");
				return;
			}

			Logger.Log($"[JobSender.PostJob] Reading jobXml and printerXml...");
			string jobXml = File.ReadAllText(jobXmlFile);
			string printerXml = File.ReadAllText(printerXmlFile);
			// The full XML contents go to the log at normal level, not only when verbose logging
			// is on.
			Logger.Log($"[JobSender.PostJob] jobXml=" + jobXml);
			Logger.Log($"[JobSender.PostJob] printerXml=" + printerXml);

			Logger.Log($"[JobSender.PostJob] Transforming job...");
			Job job = JobParser.CreateJob(jobXml, printerXml, documentNameMappings, includeDiagnosticDetail);
			// The OpenID email lookup runs before the skip checks below, so it also runs for jobs
			// that are then dropped.
			job.OpenIdLoginEmail = JobPosting.GetOpenIdLoginEmailNoThrow(job.User);

			if (job.Printer.Destination.Type == DestinationType.Ignore)
			{
				Logger.Log($"[JobSender.PostJob] Job '{job.Identifier}' is marked as 'Ignore', will not post to server.");
				return;
			}

			// Case-insensitive suffix match: "Budget.xlsx (p)" is skipped, "Budget (P).xlsx" is
			// not, and a null name passes through.
			if (job.DocumentName != null && job.DocumentName.EndsWith(" (P)", StringComparison.OrdinalIgnoreCase))
			{
				Logger.Log($"[JobSender.PostJob] Job '{job.Identifier}' is tagged as already tracked, will not post to server.");
				return;
			}

			if (job.IsSecurePrint)
			{
				Logger.Log($"[JobSender.PostJob] Job '{job.Identifier}' is marked as Secure Pull Print, will post to SecurePrintService.");

				// The user association is posted before the job itself, and only for jobs not
				// attributed to the system user.
				if (!job.FromSystemUser)
				{
					JobPosting.PostUserAssociationToSecurePrintService(job);
				}

				JobPosting.PostJobToSecurePrintService(job);
				return;
			}

			if (settings.JobTracking.DisableDirectReporting)
			{
				Logger.Log("[JobSender.PostJob] Direct Reporting disabled, job will not post to server.");
				return;
			}

			Logger.Log("[JobSender.PostJob] Getting information protection for tracked job '{0}'.", job.Identifier);
			// ApplyOpenIdEmail and TrimJob then change the job in place before it is posted;
			// TrimJob gets the resolved protection, which may be null.
			InformationProtection? informationProtection = InformationProtectionManager.Instance.ResolveInformationProtection(job.User, false);

			JobParser.ApplyOpenIdEmail(job);
			JobParser.TrimJob(job, informationProtection);

			Logger.Log($"[JobSender.PostJob] Sending job...");
			// The returned status is only logged; no outcome of the post changes control flow
			// here.
			JobPosting.Status status = JobPosting.PostJob(job);
			Logger.Log($"[JobSender.PostJob] Job '{job.Identifier}' sent. Status:{status}");
		}

		public static void SendSavedJobs()
		{
			// The backlog upload runs on a thread-pool task and the caller blocks until it ends;
			// an exception inside comes out of Wait wrapped in an AggregateException, which Main's
			// catch handles.
			Task t = Task.Run(() =>
			{
				Logger.LogVerbose($"[JobSender.SendSavedJobs]");
				JobPosting.PostSavedJobs();
			});
			t.Wait();
		}

		public static bool LoadSettingsCache()
		{
			// Main ignores this result, so a missing cache does not stop a run by itself.
			return SettingsManager.Instance.InitFromLocalCache();
		}

		/// <summary>
		/// Throws InvalidOperationException when no server URL is configured or the default
		/// registration is not registered, and Main turns either into exit code 2. CustomerKey is
		/// assumed non-null once IsRegistered is true.
		/// </summary>
		public static void CheckRegistration()
		{
			if (string.IsNullOrEmpty(LocalConfig.Current.ServerUrl))
			{
				throw new InvalidOperationException("ServerUrl not found");
			}

			var reg = AgentRegistration.GetDefaultAgentRegistration();
			if (!reg.IsRegistered)
			{
				throw new InvalidOperationException("Not registered");
			}

			Logger.Log($"[JobSender.CheckRegistration] ServerUrl: {LocalConfig.Current.ServerUrl}");
			Logger.Log($"[JobSender.CheckRegistration] Registered to: {reg.CustomerKey!.DisplayName}");
		}

		/// <summary>
		/// Applies the remotely configured service logging level to this process and can broadcast
		/// it to other processes. With no RemoteDiagnosticsControl, or no level in it,
		/// Logger.IncludeVerbose keeps its current value and nothing is posted.
		/// </summary>
		public static void UpdateLoggingLevel(bool postNotification = false)
		{
			RemoteDiagnosticsControl? remoteDiagnosticsControl = SettingsManager.Instance.Settings.RemoteDiagnosticsControl;

			if (remoteDiagnosticsControl == null)
			{
				return;
			}

			if (remoteDiagnosticsControl.ServiceLoggingLevel.HasValue)
			{
				// Any level other than Verbose or Debug maps to Info; Verbose and Debug turn on
				// verbose logging here.
				var newLogLevel = ElteLix.Library.LogLevel.Info;
				switch (remoteDiagnosticsControl.ServiceLoggingLevel.Value)
				{
					case ElteLix.PrintAgent.Contracts.AgentSettings.LoggingLevel.Verbose:
					case ElteLix.PrintAgent.Contracts.AgentSettings.LoggingLevel.Debug:
						newLogLevel = ElteLix.Library.LogLevel.Debug;
						break;
				}

				Logger.IncludeVerbose = newLogLevel == ElteLix.Library.LogLevel.Debug;

				if (postNotification)
				{
					// The mapped Info or Debug level is broadcast, not the original setting, so a
					// Verbose setting goes out as Debug.
					NotifyLoggingLevelChanged(newLogLevel);
				}
			}
		}

		/// <summary>
		/// Called from the SettingsChanged handler; it does nothing until settings have loaded,
		/// then asks for the daemon to be loaded.
		/// </summary>
		public static void ConfigurateSpoolerService()
		{
			if (!SettingsManager.Instance.SettingsLoaded)
			{
				return;
			}

			const bool install = true; // SpoolerService daemon is always installed/running
			ConfigurateSpoolerService(install);
		}

		private static bool IsSpoolerServiceDaemonized()
		{
			// Any non-success result of 'launchctl list' for the label counts as not loaded,
			// including a 5-second timeout or a failure to start launchctl.
			var result = MacHelper.ExecuteCmd("/bin/launchctl", "list com.evritro.SpoolerService", timeoutMs: 5000, dontThrow: true);
			if (!result.Succeeded)
			{
				Logger.Log($"[JobSender.IsSpoolerServiceInstalled] 'launchctl' result: {result}");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Acts only when the requested state differs from what launchctl reports, and only if the
		/// plist exists under /Library/LaunchDaemons. Before an unload, the spooler's queues are
		/// removed; a failed removal is logged but does not stop the unload.
		/// </summary>
		private static void ConfigurateSpoolerService(bool toInstall)
		{
			const string job = "com.evritro.SpoolerService";
			const string configFile = "/Library/LaunchDaemons/" + job + ".plist";
			if (!File.Exists(configFile))
			{
				Logger.LogWarning("[JobSender.ConfigurateSpoolerService] daemon config file not detected. Skip.");
				return;
			}

			bool isDaemonized = IsSpoolerServiceDaemonized();
			// Example: toInstall true and the label already listed gives true == true, so no
			// command runs and the warning is logged.
			if (toInstall == isDaemonized)
			{
				Logger.LogWarning($"[JobSender.ConfigurateSpoolerService] No action needed. ToInstall={toInstall}, Daemonized={isDaemonized}");
				return;
			}

			if (!toInstall)
			{
				string exe = Path.Combine(KeyValueStorage.BaseInstallPath, "GarnoDor", "SpoolerServiceMac/SpoolerServiceMac");
				var removeQueuesResult = MacHelper.ExecuteCmd(exe, "-removequeues", timeoutMs: 15000, dontThrow: true);
				if (removeQueuesResult.Succeeded)
				{
					Logger.Log("[JobSender.ConfigurateSpoolerService] Queue removal succeeded.");
				}
				else
				{
					Logger.LogError($"[JobSender.ConfigurateSpoolerService] Failed removing queue. {removeQueuesResult}");
				}
			}

			var verb = toInstall ? "load" : "unload";
			var result = MacHelper.ExecuteCmd("/bin/launchctl", verb + " -w " + configFile, timeoutMs: 5000, dontThrow: true);
			// Success needs a zero exit and empty stderr. Stderr is logged on its own line because
			// ExecuteCmdResult.ToString leaves it out.
			if (result.Succeeded && string.IsNullOrEmpty(result.StdErr))
			{
				Logger.Log($"[JobSender.ConfigurateSpoolerService] Successfully '{verb}' SpoolerService daemon.");
			}
			else
			{
				Logger.LogError($"[JobSender.ConfigurateSpoolerService] 'launchctl' StdErr : {result.StdErr}");
				Logger.LogError($"[JobSender.ConfigurateSpoolerService] Failed to {verb} daemon. {result}");
			}
		}

		/// <summary>
		/// Posts a distributed notification to all sessions, with the level as an integer in
		/// userInfo; any failure is logged and swallowed, so it cannot fail the settings-change
		/// handler.
		/// </summary>
		private static void NotifyLoggingLevelChanged(ElteLix.Library.LogLevel level)
		{
			try
			{
				var logLevelValue = (int)level;
				var defaultCenter = (NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter;
				var userInfo = NSDictionary.FromObjectAndKey(NSNumber.FromInt32(logLevelValue), new NSString("PALoggingLevel"));
				defaultCenter.PostNotificationName("PAChangeLoggingLevel", "", userInfo, NSNotificationFlags.PostToAllSessions);
			}
			catch (Exception e)
			{
				Logger.LogError("[JobSender.NotifyLoggingLevelChanged] Failed to notify logging level change: " + e.Message);
			}
		}

		/// <summary>
		/// Rebuilds settings.xml in the application-data folder. The first write truncates the
		/// file, then the three setting fragments are appended in a fixed order between an XML
		/// declaration and a Settings root element. Fragments are appended as returned, so
		/// GetSettings must return well-formed elements for the file to parse.
		/// </summary>
		private static void WriteSettings()
		{
			var settingTypes = new SettingsManager.SettingType[]
			{
				SettingsManager.SettingType.BaseSettings,
				SettingsManager.SettingType.NormalizerSettings,
				SettingsManager.SettingType.PolicySettings
			};

			string filename = Path.Combine(LocalConfig.Current.ApplicationDataPath, "settings.xml");
			File.WriteAllText(filename, "<?xml version=\"1.0\"?>\n<Settings>\n");
			foreach (var settingType in settingTypes)
			{
				File.AppendAllText(filename, SettingsManager.Instance.GetSettings(settingType));
			}
			File.AppendAllText(filename, "\n</Settings>");
			Logger.Log("[JobSender.WriteSettings] Settings written to " + filename + ".");
		}
	}
}
