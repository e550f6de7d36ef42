using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;



namespace ElteLix.ManagedPrintServices.Client.Agent
{
	/// <summary>
	/// An <see cref="ITaskActionExecutionHandler"/> class that processes the "remote uninstall" which
	/// removes the Agent and all associated software from the host.
	/// </summary>
	internal sealed class Uninstall: ITaskActionExecutionHandler
	{
		#region Public Fields

		/// <summary>
		/// The remote task name handled by this class.
		/// </summary>
		public const String TaskName = "RemoteUninstall";


		#endregion


		#region Public Properties

		/// <summary>
		/// Gets the singleton instance of this class.
		/// </summary>
		public static Uninstall Instance { get; } = new Uninstall();


		#endregion


		#region Private Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="Uninstall"/>.
		/// </summary>
		private Uninstall()
		{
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
			Logger.Log("[Uninstall.Execute] Uninstalling...");

			// Setup.exe is looked for beside the executing assembly.
			String agentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if (!String.IsNullOrEmpty(agentFolder))
			{

				// The uninstaller runs as a separate process with /qn and is not awaited, so this
				// method returns while the removal proceeds.
				Process.Start(Path.Combine(agentFolder, "Setup.exe"), "/uninstall /qn");
			}
			else
			{
				// With no folder path the task only logs and does not throw, so the task is not
				// reported as failed.
				Logger.Log("[Uninstall.Execute] Failed to retrieve Agent Services folder path.");
			}
		}
		#endregion
	}
}
