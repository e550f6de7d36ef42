using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Resources;
using ArgumentValidator = ElteLix.Library.ArgumentValidator;


namespace ElteLix.ManagedPrintServices.Client.Agent
{
	/// <summary>
	/// An <see cref="ITaskActionExecutionHandler"/> class that processes dynamic configuration changes.
	/// </summary>
	internal sealed class DiagnosticsControl: ITaskActionExecutionHandler
	{
		#region Public Fields

		/// <summary>
		/// The remote task name handled by this class.
		/// </summary>
		public const String TaskName = "RemoteDiagnosticsControl";


		#endregion


		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="DiagnosticsControl"/>.
		/// </summary>
		/// <param name="agentService">
		/// The <see cref="ManagedPrintAgentService"/> instance that creates this class.
		/// </param>
		public DiagnosticsControl(IAgentService agentService)
		{
			AgentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
		}


		#endregion


		#region Public Properties

		/// <summary>
		/// Gets the <see cref="IAgentService"/> instance.
		/// </summary>
		public IAgentService AgentService
		{
			get;
		}


		#endregion


		#region Public Methods

		/// <summary>
		/// Executes this task action.
		/// </summary>
		/// <param name="configuration">
		/// Parameters related to executing the action, which vary by the action. Errors should be thrown
		/// if the type or content of this argument is unexpected.
		/// </param>
		/// <param name="cancellationTokenSource">
		/// The <see cref="CancellationTokenSource"/> indicating the operation timeout.
		/// </param>
		public void Execute(Object configuration, CancellationTokenSource cancellationTokenSource)
		{
			RemoteDiagnosticsControlConfiguration config = configuration as RemoteDiagnosticsControlConfiguration;
			// Validation throws for a null config or a negative log size before any setting is
			// changed.
			ValidateConfiguration(config);

			// After validation config is known non-null; the throw only satisfies the null check.
			LogConfiguration(config ?? throw new InvalidOperationException("Should not reach here"));

			// Each nullable field left null keeps the current setting; only fields with a value
			// are applied.
			if (config.DumpCollectedData is not null)
			{
				AgentService.Configuration.AgentService.DumpCollectedData = config.DumpCollectedData.Value;
			}

			if (config.Logging is { })
			{
				if (config.Logging.IncludeVerbose is { })
				{
					var newIncludeVal = config.Logging.IncludeVerbose.Value;
					// Verbose logging takes effect immediately in the running logger as well as in
					// the saved configuration, so it needs no restart.
					Logger.IncludeVerbose = newIncludeVal;
					AgentService.Configuration.Logging.IncludeVerbose = newIncludeVal;
				}
			}

			Boolean restartService = false;

			if (config.Logging is { })
			{
				// A restart is requested only when the new value differs from the current one, so
				// resending the same settings does not restart the service.
				if (config.Logging.UseFileLog is { } && config.Logging.UseFileLog != AgentService.Configuration.Logging.UseFileLog)
				{
					AgentService.Configuration.Logging.UseFileLog = config.Logging.UseFileLog.Value;
					restartService = true;
				}

				if (config.Logging.MaxLogFileSizeInMb is { } && config.Logging.MaxLogFileSizeInMb != AgentService.Configuration.Logging.MaxLogFileSizeInMb)
				{
					AgentService.Configuration.Logging.MaxLogFileSizeInMb = config.Logging.MaxLogFileSizeInMb.Value;
					restartService = true;
				}
			}

			// Configuration is saved before the restart is launched so the restarted service reads
			// the new values.
			AgentService.Configuration.SaveConfiguration();

			if(restartService)
			{
				RestartService();
			}
		}


		#endregion


		#region Private Methods

		/// <summary>
		/// Helper to log the config that is being set.
		/// </summary>
		/// <param name="config">
		/// The <see cref="RemoteDiagnosticsControlConfiguration"/> in question.
		/// </param>
		private static void LogConfiguration(RemoteDiagnosticsControlConfiguration config)
		{
			// Null fields are logged as "<current>" to show they will not change.
			Logger.Log("[DiagnosticsControl] (LogConfiguration) Altering diagnostic configuration based on server request:");

			Logger.Log("[DiagnosticsControl]     DumpCollectedData = {0}.",
				config.DumpCollectedData.HasValue ? config.DumpCollectedData.ToString() : "<current>");

			if (config.Logging is { })
			{
				Logger.Log("[DiagnosticsControl]     IncludeVerbose = {0}, UseFileLog = {1}, MaxLogFileSizeInMb = {2}.",
					config.Logging.IncludeVerbose.HasValue ? config.Logging.IncludeVerbose.ToString() : "<current>",
					config.Logging.UseFileLog.HasValue ? config.Logging.UseFileLog.ToString() : "<current>",
					config.Logging.MaxLogFileSizeInMb.HasValue ? config.Logging.MaxLogFileSizeInMb.ToString() : "<current>");
			}
			else
			{
				Logger.Log("[DiagnosticsControl]     Logging = {0}.", "<current>");
			}
		}

		/// <summary>
		/// Restarts the current service in order to opperate with the new configuratiuons items
		/// that require a restart.
		/// </summary>
		private static void RestartService()
		{
			Logger.Log("[DiagnosticsControl] (RestartService) {0}", Strings.EventLogRestartDueToConfigChange);
			EventLog.WriteEntry(BrandingHelper.AgentServiceName, Strings.EventLogRestartDueToConfigChange);

			// The monitor executable is expected beside the entry assembly; without a location the
			// restart is refused with an exception.
			String installDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location)
				?? throw new InvalidOperationException("Cannot get executable folder");
			// The restart is delegated to a separate hidden process with the "restartsvc"
			// argument; this method returns without waiting for it.
			Process.Start(new ProcessStartInfo
			{
				WorkingDirectory = installDir,
				FileName = Path.Combine(installDir, "AgentMonitor.exe"),
				CreateNoWindow = true,
				UseShellExecute = false,
				ErrorDialog = false,
				WindowStyle = ProcessWindowStyle.Hidden,
				Arguments = "restartsvc"
			});
		}

		/// <summary>
		/// Validates the provided config checking for's constraints that cannot be verified just
		/// by the JSON object schema.
		/// </summary>
		/// <param name="config">
		/// The <see cref="RemoteDiagnosticsControlConfiguration"/> config to validate.
		/// </param>
		private static void ValidateConfiguration(RemoteDiagnosticsControlConfiguration config)
		{
			// Negative sizes are rejected here; zero passes validation.
			ArgumentValidator.ValidateArgumentNotNull(nameof(config), config);

			if (config?.Logging is { })
			{
				if (config.Logging.MaxLogFileSizeInMb is { } && config.Logging.MaxLogFileSizeInMb < 0)
				{
					throw new ArgumentOutOfRangeException(
						nameof(config.Logging.MaxLogFileSizeInMb),
						config.Logging.MaxLogFileSizeInMb,
						String.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.ErrorLoggingMaxLogFileSizeInMbInvalid, config.Logging.MaxLogFileSizeInMb));
				}
			}
		}


		#endregion
	}
}
