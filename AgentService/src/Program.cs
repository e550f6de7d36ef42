using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.AssetManagement.Library.Instrumentation;

namespace ElteLix.ManagedPrintServices.Client.Agent
{
	/// <summary>
	/// Entry point for the agent. One executable serves as installer hook, recovery configurator,
	/// console debug host and Windows service, chosen by command-line switches.
	/// </summary>
	static class Program
	{
		static void Main(string[] args)
		{
			// Log any unexpected exception in the service before it terminates
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

			// Logging is set up before the service object exists so that errors raised while
			// constructing it are recorded.
			InitializeLogging();

			using (var agentService = new AgentService())
			{
				// If we're uninstalling, we need to unpublish all of our perf counters & categories
				if (args.Any(arg => arg.StartsWith("/uninstalling", StringComparison.OrdinalIgnoreCase)))
				{
					// The uninstall path never starts the service; it only reports stopping and
					// removes the counters, then exits.
					agentService.ReportAgentState(AgentState.ServiceStopping);
					
					// Unpublish the perf counters and categories we created
					foreach (var perfCounterPublisher in agentService.KnownPerformanceCounterPublishers)
						perfCounterPublisher.UnPublish();

					return;
				}

                if (args.Any(arg => arg.StartsWith("/configServiceRecovery", StringComparison.OrdinalIgnoreCase)))
                {
                    ConfigServiceRecovery();
                    return;
                }

                // If the service should be run in debug mode (i.e. no Windows service)
                // then debugMode will be true.
                bool debugMode = args.Any(arg => arg.ToLower().Contains("/d")) || Debugger.IsAttached;

				// The "/d" test is a case-insensitive substring match, so any argument containing
				// "/d" selects console mode; an attached debugger does too.
				if (debugMode)
				{
					// Use a wider buffer to write output from the service to the console.
					// Otherwise, some output will wrap (split across two lines).
					Console.BufferWidth = 800;
					agentService.Start(args);

					Console.Write("Hit enter to exit...");
					Console.ReadLine();
					// Stop runs only after Enter is pressed, so the service keeps working for as
					// long as the console waits.
					agentService.Stop();
				}
				else
				{
					// Blocks until the Service Control Manager stops the service.
					ServiceBase.Run(agentService);
				}
			}
		}

        private static void ConfigServiceRecovery()
        {
            string serviceName = BrandingHelper.AgentServiceName;
            try
            {
                // Failures here are logged rather than thrown, so the switch always exits
                // normally.
                ServiceOperations.SetServiceRestartOnFailure(serviceName, TimeSpan.FromMinutes(1));
                Logger.Log("[Main] (ConfigServiceRecovery) Successfully configure service recovery on '{0}'", serviceName);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "[Main] (ConfigServiceRecovery) Failed to configure service recovery on '{0}'", serviceName);
            }
        }

        private static void InitializeLogging()
		{
			// Initialize default logging so that we can capture any startup errors from the configuration file
			string configLoadErrorMessage = null;
			try
			{
				// The configuration is loaded before logging exists, so its error is held and
				// written once the default logger is ready.
				AgentConfiguration.LoadConfiguration();
			}
			catch (Exception exception)
			{
				configLoadErrorMessage = exception.Message;
			}

			Logger.InitializeDefaultLoggingWithAssetManagement("AgentService");

			if (!string.IsNullOrEmpty(configLoadErrorMessage))
				Logger.LogError(configLoadErrorMessage);
		}

		/// <summary>
		/// Only Exception instances are logged; any other thrown object is ignored here.
		/// </summary>
		static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			var exception = e.ExceptionObject as Exception;
			if (exception != null)
			{
				Logger.LogError(exception, "An unhandled exception has occurred in the service.");
			}
		}
	}
}
