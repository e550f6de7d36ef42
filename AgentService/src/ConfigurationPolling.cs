/*
 * Polls the configuration service over one pooled channel for three things in turn: SNMPv3
 * credential sets, the agent's scheduled task definitions and collector profile rules. The SNMPv3
 * and task requests are conditional: each sends an If-Modified-Since value taken from a timestamp
 * kept in memory, and an HTTP 304 leaves local state as it is. Task definitions are turned into
 * scheduler tasks and handed to the agent service. Each successful download is written to a file
 * named after its Last-Modified time, so a later start can reload it when the server cannot be
 * reached.
 */
using System.Collections.Generic;
using System;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using System.ServiceModel;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.AssetManagement.Library;
using System.Globalization;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using System.Linq;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using System.ServiceModel.Web;
using System.Net;
using System.IO;
using ElteLix.AssetManagement.Asset;
using Schedule = ElteLix.AssetManagement.Library.TaskFramework.Schedule;
using Tasks = ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent
{
	internal sealed class ConfigurationPolling : ITaskActionExecutionHandler
	{
		/// <summary>
		/// Stays DateTime.MinValue until tasks come from the server or the disk cache;
		/// UseCachedExternalTasks only reloads from disk while it still holds MinValue.
		/// </summary>
		private DateTime tasksLastModified;
		/// <summary>
		/// Kept only in memory, so the first SNMPv3 request after start sends an If-Modified-Since
		/// built from MinValue.
		/// </summary>
		private DateTime v3ConfigLastModified;
		/// <summary>
		/// Keyed by task type such as "Discovery"; GetTaskSchedule uses it to reuse a scheduler
		/// Schedule when the server's schedule has not changed.
		/// </summary>
		private readonly Dictionary<string, ScheduleCacheItem> lastKnownSchedules = new Dictionary<string, ScheduleCacheItem>();

		public const string TaskName = "ConfigurationPolling";

		public ConfigurationPolling(IAgentService agentService)
		{
			AgentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
		}

		/// <summary>
		/// Steps that fail are caught and logged inside each Update method, so this catch mostly
		/// handles channel or scope failures; in that case the channel is not returned to the pool.
		/// </summary>
		public void Execute(object configuration, System.Threading.CancellationTokenSource token)
		{
			Uri uri = AgentService.ChannelManager.BaseUri;
			Logger.Log("[ConfigurationPolling] (Execute) Polling configuration from '{0}'.", uri);

			try
			{
				var channel = AgentService.ChannelManager.GetChannel();

				// The scope binds WebOperationContext.Current to this channel, which the header
				// helpers below read and write.
				using (OperationContextScope scope = new OperationContextScope((IContextChannel)channel))
				{
					UpdateSnmpV3Configurations(channel);

					UpdateExternalTasks(channel);

					UpdateCollectorProfiles(channel);
				}

				AgentService.ChannelManager.PoolChannel(channel);
			}
			catch (Exception e)
			{
				Logger.LogError("[ConfigurationPolling] (Execute) Failed polling configuration. {0}", e.Message);

				UseCachedExternalTasks();
			}
		}

		private void UpdateSnmpV3Configurations(IMetersAndAlertsService channel)
		{
			try
			{
				// Must run before the call so the conditional header goes out with this request.
				SetRequestHeaderIfModifiedSince(this.v3ConfigLastModified);

				try
				{
					SnmpV3Configurations configs = channel.GetSnmpConfigurations(AgentService.Registration.AgentGuid);

					if (configs != null)
					{
						Logger.Log("[ConfigurationPolling.UpdateSnmpV3Configurations] New SnmpV3 configurations downloaded.");

						// A null list becomes empty so the logging loop, decryption and filter
						// below cannot hit null.
						configs.Configurations = configs.Configurations ?? new SnmpV3Configuration[0];

						foreach (SnmpV3Configuration cfg in configs.Configurations)
						{
							Logger.Log("[ConfigurationPolling.UpdateSnmpV3Configurations] " + cfg.ConfigurationGuid + " : '" + cfg.ConfigurationName + "'");
						}

						try
						{
							SnmpV3ConfigurationsManager.Instance.RsaDecryptPasswords(configs);
						}
						catch
						{
							Logger.Log("[ConfigurationPolling.UpdateSnmpV3Configurations] Unable to decrypt. Clear SnmpV3Configurations.");
							// A decryption failure discards the whole set instead of keeping any
							// partly decrypted entries.
							configs.Configurations = new SnmpV3Configuration[0];
						}

						configs.Configurations = configs.Configurations.Where(SnmpV3ConfigurationsManager.Validate).ToArray();

						Logger.Log($"[ConfigurationPolling.UpdateSnmpV3Configurations] Use {configs.Configurations.Count()} valid configurations.");
					}

					// Also runs when the server returned null configs, which passes null to
					// SetCurrent, as a 404 does.
					SnmpV3ConfigurationsManager.Instance.SetCurrent(configs);
					// Updated only after a successful body; on 404 or 304 the previous timestamp
					// stays.
					this.v3ConfigLastModified = GetResponseHeaderLastModified();
				}
				catch (ProtocolException pe)
				{
					if (ExceptionOfNotFound(pe))
					{
						SnmpV3ConfigurationsManager.Instance.SetCurrent(null);
					}
					else if (ExceptionOfNotModified(pe))
					{
						Logger.Log("[ConfigurationPolling] (UpdateSnmpV3Configurations) Local cached tasks configuration is up-to-date.");
					}
					else
					{
						throw;
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogError("[ConfigurationPolling] (UpdateSnmpV3Configurations) Failed polling SnmpV3 configurations. {0}", e.Message);
			}
		}

		/// <summary>
		/// Loading the cache first means the scheduler has tasks even if this download fails; it
		/// also sets tasksLastModified from the cached file, so a 304 keeps those cached tasks.
		/// </summary>
		private void UpdateExternalTasks(IMetersAndAlertsService channel)
		{
			// Get serialized version from last good run. (If it exists)
			// Create tasks
			// Add to scheduler
			UseCachedExternalTasks();

			try
			{
				SetRequestHeaderIfModifiedSince(this.tasksLastModified);

				try
				{
					Tasks.Tasks tasks = channel.GetTasks(AgentService.Registration.AgentGuid);

					if (tasks == null)
					{
						throw new InvalidOperationException(Resources.Strings.ErrorServerReturnedNoTasks);
					}

					Logger.Log("[ConfigurationPolling] (UpdateExternalSchedule) New task configuration downloaded.");

					IEnumerable<Task> tskList = GetSchedulerTasks(tasks);
					// Falls back to DateTime.UtcNow when the response has no Last-Modified header.
					DateTime lastModified = GetResponseHeaderLastModified();

					UpdateExternalTasks(tskList, lastModified);

					// This runs after tskList is built, so the scheduler still gets the enabled
					// run-once uninstall; only the copy saved to disk is disabled.
					if (tasks.RemoteUninstall?.Schedule?.Enabled == true && tasks.RemoteUninstall.Schedule.RunOnce)
					{
						// Mark the schedule as disabled on the local cache of the tasks so that if we crash we don't run it repeatedly.
						tasks.RemoteUninstall.Schedule.Enabled = false;
					}

					// The file is named from lastModified, which LoadFileCache reads back as the
					// tasks' timestamp.
					SaveFileCache(tasks, "tasks", lastModified);
				}
				catch (ProtocolException pe)
				{
					if (ExceptionOfNotModified(pe))
					{
						Logger.Log("[ConfigurationPolling] (UpdateExternalSchedule) Local cached tasks configuration is up-to-date.");
					}
					else
					{
						throw;
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogError("[ConfigurationPolling] (UpdateExternalTasks) Failed polling task configuration. Will use last known good. {0}", e.Message);

				// Since we failed getting new tasks, we need to use the ones we had cached prior to this last run.
				UseCachedExternalTasks();
			}
		}

		/// <summary>
		/// Sets the timestamp before handing tasks over, so later If-Modified-Since headers and the
		/// MinValue check in UseCachedExternalTasks see the new value.
		/// </summary>
		private void UpdateExternalTasks(IEnumerable<Task> schedulerTasks, DateTime lastModified)
		{
			this.tasksLastModified = lastModified;

			AgentService.UpdateExternalTasks(schedulerTasks);
		}

		private void UpdateCollectorProfiles(IMetersAndAlertsService channel)
		{
			try
			{
				try
				{
					// The loaded rules version is sent as a string so the server can compare it; a
					// 304 ProtocolException means the local profiles are current.
					using (Stream stream = channel.GetCollectorRules(AgentService.Registration.AgentGuid, this.AgentRulesVersion.ToString()))
					{
						string rulesVersionHeader = WebOperationContext.Current?.IncomingResponse.Headers["AgentRulesVersion"];

						// A missing header becomes "" and fails TryParse, so a missing or
						// malformed version throws and the stream is not saved.
						if (!System.Version.TryParse(rulesVersionHeader ?? "", out System.Version agentRulesVersion))
						{
							throw new InvalidDataException(string.Format(CultureInfo.CurrentCulture, Resources.Strings.ErrorServerReturnedInvalidRulesVersion, rulesVersionHeader));
						}

						Logger.Log("[ConfigurationPolling] (UpdateCollectorProfiles) Downloaded new profile rules with version '{0}'.", agentRulesVersion);

						AssetDataCollectorProfileFactory.Factory.SaveDistributionPackage(stream, agentRulesVersion, true);
					}
				}
				catch (ProtocolException pe)
				{
					if (ExceptionOfNotModified(pe))
					{
						Logger.Log("[ConfigurationPolling] (UpdateCollectorProfiles) Current cached profiles are up-to-date.");
					}
					else
					{
						throw;
					}
				}
			}
			catch (Exception e)
			{
				Logger.LogError("[ConfigurationPolling] (UpdateCollectorProfiles) Failed polling collector profiles. Will use last known good. {0}", e.Message);
			}
		}

		private void UseCachedExternalTasks()
		{
			try
			{
				// Runs only before any tasks are known; once a poll or cache load has set the
				// timestamp, the tasks already in the scheduler are kept.
				if (this.tasksLastModified == DateTime.MinValue)
				{
					Tasks.Tasks tasks = LoadFileCache<Tasks.Tasks>("*.tasks", out DateTime lastModified);

					if (tasks != null)
					{
						Logger.Log("[ConfigurationPolling] (UseCachedExternalTasks) Last known good configuration loaded with last modified tagged as '{0}'.", lastModified);

						UpdateExternalTasks(GetSchedulerTasks(tasks), lastModified);
					}
					else
					{
						Logger.Log("[ConfigurationPolling] (UseCachedExternalTasks) Last known good configuration not found. Forcing use of default ConfigurationPolling task.");
						// GetDefaultConfigurationPollingTask always has a schedule, so
						// GetSchedulerTask returns a task here.
						Task configurationPollingTask = GetSchedulerTask(ConfigurationPolling.TaskName, GetDefaultConfigurationPollingTask(), null) ?? throw new InvalidOperationException("Should not reach here.");
						// Passing MinValue keeps tasksLastModified at MinValue, so the next call
						// tries the disk cache again and the request asks for the full task set.
						UpdateExternalTasks(new [] { configurationPollingTask }, DateTime.MinValue);
					}
				}
				else
				{
					Logger.Log("[ConfigurationPolling] (UseCachedExternalTasks) Using currently loaded configuration.");
				}
			}
			catch (Exception e)
			{
				Logger.LogError(e, "[ConfigurationPolling] (UseCachedExternalTasks) Failed to load last known good configuration. {0}", e.Message);
			}
		}

		/// <summary>
		/// Returns null and MinValue when no file matches, the name carries no timestamp or loading
		/// throws.
		/// </summary>
		private T LoadFileCache<T>(string fileSearchPattern, out DateTime lastModified, bool fileEncrypted = false) where T : class
		{
			try
			{
				// SaveFileCache leaves at most one file per extension, so the first match is the
				// only one.
				string file = Directory.GetFiles(AgentService.CachedConfigurationFolder, fileSearchPattern).FirstOrDefault(); ;
				DateTime? fileLastModified = Utility.FromTaggedFilename(file);

				if (fileLastModified.HasValue)
				{
					lastModified = fileLastModified.Value;
					// Deserialize the tasks.
					return Utility.LoadFromFile<T>(file, fileEncrypted);
				}
			}
			catch (Exception e)
			{
				Logger.LogError("[ConfigurationPolling] (LoadFileCache) Failed loading last known good file '{0}'. {1}", fileSearchPattern, e.Message);
			}

			lastModified = DateTime.MinValue;
			return default;
		}

		/// <summary>
		/// Failures are logged and swallowed, so a failed save leaves the in-memory update in
		/// place.
		/// </summary>
		private void SaveFileCache<T>(T serializable, string fileExtension, DateTime lastModified, bool encrypt = false)
		{
			try
			{
				string cachedConfigFolder = AgentService.CachedConfigurationFolder;

				if (!Directory.Exists(cachedConfigFolder))
				{
					Directory.CreateDirectory(cachedConfigFolder);
				}

				// Delete the current saved tasks file.
				foreach (string file in Directory.GetFiles(cachedConfigFolder, "*." + fileExtension))
				{
					// Removing the old files keeps one tagged file per extension for LoadFileCache
					// to find.
					Utility.DeleteFile(file);
				}

				// Save the file in the cache in case we have to use it at a later time.
				string taggedFilename = Utility.ToTaggedFilename(lastModified) + "." + fileExtension;

                Utility.SaveToFile(serializable, Path.Combine(cachedConfigFolder, taggedFilename), encrypt);
			}
			catch (Exception e)
			{
				Logger.LogError("[ConfigurationPolling] (SaveFileCache) Failed saving last known good configuration {0}, with error {1}", fileExtension, e.Message);
			}
		}

		private void SetRequestHeaderIfModifiedSince(DateTime dateTime)
		{
			// "R" writes the RFC 1123 date format HTTP uses; invariant culture keeps month and day
			// names in English.
			string ifModifiedSince = dateTime.ToString("R", CultureInfo.InvariantCulture);

			WebOperationContext context = WebOperationContext.Current;

			if (context != null)
			{
				context.OutgoingRequest.IfModifiedSince = ifModifiedSince;
			}
		}

		private DateTime GetResponseHeaderLastModified()
		{
			string lastModifiedHeader = WebOperationContext.Current?.IncomingResponse.Headers[HttpRequestHeader.LastModified];
			// The parsed header is converted to UTC; when the header is absent the current UTC
			// time is stored instead.
			return !string.IsNullOrEmpty(lastModifiedHeader) ? DateTime.Parse(lastModifiedHeader, CultureInfo.InvariantCulture).ToUniversalTime() : DateTime.UtcNow;
		}

		private bool ExceptionOfNotModified(ProtocolException pe)
		{
			return ExceptionOfHttpStatusCode(pe, HttpStatusCode.NotModified);
		}

		private bool ExceptionOfNotFound(ProtocolException pe)
		{
			return ExceptionOfHttpStatusCode(pe, HttpStatusCode.NotFound);
		}

		private bool ExceptionOfHttpStatusCode(ProtocolException pe, HttpStatusCode code)
		{
			// WCF surfaces HTTP errors such as 304 and 404 as a ProtocolException wrapping a
			// WebException; the status is read from its HttpWebResponse and anything else yields
			// false.
			return (pe.InnerException as WebException)?.Response is HttpWebResponse webCode && webCode.StatusCode == code;
		}

		/// <summary>
		/// Used when the server sends no ConfigurationPolling task or sends a disabled one: a
		/// 120-minute interval.
		/// </summary>
		private static BaseTask GetDefaultConfigurationPollingTask()
		{
			return new BaseTask
			{
				Schedule = new Tasks.Schedule
				{
					Interval = new IntervalSchedule
					{
						Minutes = 120
					}
				}
			};
		}

		/// <summary>
		/// Used when the server sends no HealthReport task: a calendar schedule at 22:00.
		/// </summary>
		private static BaseTask GetDefaultHealthReportTask()
		{
			return new BaseTask {
				Schedule = new Tasks.Schedule {
					Calendar = new CalendarSchedule {
						TimeOfDay = "22:00"
					}
				}
			};
		}

		/// <summary>
		/// Returns the earlier scheduler Schedule instance when the incoming schedule Equals the
		/// cached one for the same task type. For example, two polls both giving Discovery the same
		/// interval get the same Schedule object; a changed interval creates a new one.
		/// </summary>
		private Schedule GetTaskSchedule(string taskType, Tasks.Schedule schedule)
		{
			Schedule taskSchedule;

			if (this.lastKnownSchedules.TryGetValue(taskType, out var cached) && schedule.Equals(cached.Schedule))
			{
				taskSchedule = cached.TaskSchedule;
			}
			else
			{
				taskSchedule = schedule.CreateTaskSchedule();
			}

			// Update the last known.
			this.lastKnownSchedules[taskType] = new ScheduleCacheItem(schedule, taskSchedule);

			return taskSchedule;
		}

		/// <summary>
		/// Returns null when baseTask or its Schedule is null; otherwise builds one task with a
		/// single action, named "External" plus the type, such as "ExternalUsage".
		/// </summary>
		private Task GetSchedulerTask(string taskType, BaseTask baseTask, object config)
		{
			Task task = null;
			Tasks.Schedule schedule = baseTask?.Schedule;
			if (schedule != null)
			{
				Logger.Log("[ConfigurationPolling] (GetSchedulerTask) Creating task '{0}'.", taskType);

				Schedule taskSchedule = GetTaskSchedule(taskType, schedule);

				if (!taskSchedule.Enabled)
				{
					Logger.Log("[ConfigurationPolling] (GetSchedulerTask) Task '{0}' is disabled.", taskType);
				}

				task = new Task
				{
					Name = $"External{taskType}",
					Identifier = $"External{taskType}",
					ExecutionPolicy = schedule.RunOnce ? TaskExecutionPolicy.SingleRunIfOverrun : TaskExecutionPolicy.AlwaysQueueOverrun,
					LastModifiedTimeUtc = DateTime.UtcNow,
					Schedule = taskSchedule
				};

				TaskAction action = new TaskAction
				{
					Type = taskType,
					Identifier = Guid.NewGuid().ToString(),
					Configuration = config,
					LastModifiedTimeUtc = DateTime.UtcNow
				};
				task.Add(action);
			}
			else
			{
				Logger.Log("[ConfigurationPolling] (GetSchedulerTask) Task '{0}' was not defined.", taskType);
			}

			return task;
		}

		private IEnumerable<Task> GetSchedulerTasks(Tasks.Tasks tasks)
		{
			// The server's definition is used when present; a definition without a schedule yields
			// null, which the check below replaces.
			Task configPollingTask = GetSchedulerTask(TaskName, tasks.ConfigurationPolling ?? GetDefaultConfigurationPollingTask(), null);

			// FIX: API-1518. Force the ConfigurationPolling task to not be disabled.
			if (configPollingTask?.Schedule.Enabled != true)
			{
				Logger.Log("[ConfigurationPolling] (GetSchedulerTasks) Preventing the ConfigurationPolling task from being disabled. Will use default schedule.");
				// Calls GetTaskSchedule again for the same type, overwriting the cache entry with
				// the default schedule.
				configPollingTask = GetSchedulerTask(TaskName, GetDefaultConfigurationPollingTask(), null);
			}

			Task healthReportTask = GetSchedulerTask("HealthReport", tasks.HealthReport ?? GetDefaultHealthReportTask(), null);
			// Apart from polling and health reporting, a task the server leaves out is simply not
			// scheduled.
			Task offlinePostingTask = GetSchedulerTask("OfflinePosting", tasks.OfflinePosting, null);
			Task discoveryTask = GetSchedulerTask("Discovery", tasks.Discovery, tasks.Discovery.IfNotNull(t => t.Configuration));
			Task failureReportTask = GetSchedulerTask("Status", tasks.Status, tasks.Status.IfNotNull(t => t.Configuration));
			Task inkLevelsTask = GetSchedulerTask("Supplies", tasks.Supplies, tasks.Supplies.IfNotNull(t => t.Configuration));
			Task usageTask = GetSchedulerTask("Usage", tasks.Usage, tasks.Usage.IfNotNull(t => t.Configuration));
			Task remoteDeviceWalk = GetSchedulerTask("RemoteDeviceWalk", tasks.RemoteDeviceWalk, tasks.RemoteDeviceWalk.IfNotNull(t => t.Configuration));
			Task remoteLogTransfer = GetSchedulerTask("RemoteLogTransfer", tasks.RemoteLogTransfer, null);
			Task remoteDiagnosticsControl = GetSchedulerTask("RemoteDiagnosticsControl", tasks.RemoteDiagnosticsControl, tasks.RemoteDiagnosticsControl.IfNotNull(t => t.Configuration));
			Task remoteUninstall = GetSchedulerTask("RemoteUninstall", tasks.RemoteUninstall, null);

			// Eleven candidates are built; the filter drops the nulls from undefined tasks.
			return new [] { configPollingTask, healthReportTask, offlinePostingTask, discoveryTask, failureReportTask, inkLevelsTask, usageTask, remoteDeviceWalk, remoteLogTransfer, remoteDiagnosticsControl, remoteUninstall }.Where(task => task is Task).OfType<Task>();
		}

		public IAgentService AgentService { get; }

		/// <summary>
		/// Sent with each collector rules request and compared by the server with its own version.
		/// </summary>
		public Version AgentRulesVersion => AssetDataCollectorProfileFactory.Factory.LoadedProfilesVersion;

		/// <summary>
		/// Pairs a server schedule with the scheduler Schedule built from it; both are required to
		/// be non-null.
		/// </summary>
		private class ScheduleCacheItem
		{
			public ScheduleCacheItem(Tasks.Schedule schedule, Schedule taskSchedule)
			{
				this.Schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
				this.TaskSchedule = taskSchedule ?? throw new ArgumentNullException(nameof(taskSchedule));
			}

			public Tasks.Schedule Schedule { get; }

			public Schedule TaskSchedule { get; }
		}
	}
}
