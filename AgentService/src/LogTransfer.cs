using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

using Ionic.Zip;

using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Integration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;



namespace ElteLix.ManagedPrintServices.Client.Agent
{
	/// <summary>
	/// An <see cref="ITaskActionExecutionHandler"/> class that processes the "Upload Log File".
	/// </summary>
	internal sealed class LogTransfer : ITaskActionExecutionHandler
	{
		#region Public Fields

		/// <summary>
		/// The remote task name handled by this class.
		/// </summary>
		public const String TaskName = "RemoteLogTransfer";


		#endregion


		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of <see cref="LogTransfer"/>.
		/// </summary>
		/// <param name="agentService">
		/// The <see cref="ManagedPrintAgentService"/> instance that creates this class.
		/// </param>
		public LogTransfer(IAgentService agentService)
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
			// Uploading requires a file logger; without one the task ends quietly with no error.
			FileLogger fileLogger = Logger.GetLoggers().OfType<FileLogger>().FirstOrDefault();
			if (fileLogger is null)
			{
				Logger.Log("[LogTransfer.Execute] File Logging disabled. Skip Log transfer.");
				return;
			}

			List<String> extraFiles = new List<String>();
			String currentZipFile = null;

			MfpClientIntegrationBase integrationDataStore = new MfpClientIntegrationBase();
			if (integrationDataStore.IsMfpClientInstalled)
			{
				// Current client logs are zipped into a temporary file, which is deleted in the
				// finally block below.
				currentZipFile = GetIntegratedMfpClientCurrentLogs(integrationDataStore.MfpApplicationDataPath);
				if (currentZipFile is { })
				{
					extraFiles.Add(currentZipFile);
				}

				IEnumerable<String> mfpArchives = GetMfpArchivedFiles(integrationDataStore.MfpApplicationDataPath);
				extraFiles.AddRange(mfpArchives);
			}

			try
			{
				// Force the creation of a new file, so the log is not sent out again.
				fileLogger.RotateNow();

				// Iterate out all files from the file-logger
				Guid correlationGuid = Guid.NewGuid();
				CancellationToken cancellationToken = cancellationTokenSource?.Token ?? CancellationToken.None;

				// Up to 10 agent archives are sent first, then the client's current-log zip and
				// its archived zips.
				foreach (String currentFile in fileLogger.GetArchivedFiles(10).Concat(extraFiles))
				{
					try
					{
						UploadLogFile(currentFile, correlationGuid, cancellationToken);
					}
					catch (OperationCanceledException)
					{
						Logger.Log("[LogTransfer.Execute] Operation Cancelled.");
						// Cancellation stops further uploads without failing the task, while any
						// other error is rethrown after logging and the rest are skipped.
						break;
					}
					catch(Exception e)
					{
						Logger.Log("[LogTransfer.Execute] Failed to gather and upload log file, error:{0}", e.Message);
						throw;
					}

				}
			}
			finally
			{
				if (currentZipFile is { })
				{
					// Delete the temp .zip file of the mfp agent logs that was created.
					try
					{
						// Failure to delete the temporary zip is ignored so it cannot hide the
						// upload result.
						File.Delete(currentZipFile);
					}
					catch
					{
					}

				}
			}
		}


		#endregion

		#region Private Methods

		
		private void UploadLogFile(String filepath, Guid correlationGuid, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			String filename = Path.GetFileName(filepath);
			using (FileStream contentStream = File.OpenRead(filepath))
			{
				IMetersAndAlertsService proxy = AgentService.ChannelManager.GetChannel();

				// Completely override the operation timeout for this proxy,
				// because we are using a streaming connection for the data transfer,
				// and it could take a very long time to do large, or even standard sized uploads.

				if (proxy is IClientChannel channel)
				{
					// Ten minutes replaces the normal operation timeout because the file is
					// streamed and large uploads take long.
					channel.OperationTimeout = TimeSpan.FromMinutes(10);
				}

				// This channel is never returned to the pool after the upload.
				proxy.UploadData(AgentService.Registration.AgentGuid, correlationGuid.ToString(), "Log", filename, contentStream);
				Logger.Log("[LogTransfer.UploadLogFile] Successfully uploaded log file '{0}'(size={1}) to Server", filename, contentStream.Length);
			}
		}
		
		private String GetIntegratedMfpClientCurrentLogs(String mfpApplicationDataPath)
		{
			try
			{
				ZipFile zipFile = null;

				// The zip is created only when at least one .log file exists; with none the method
				// returns null and nothing extra is sent.
				foreach (String logFile in Directory.GetFiles(mfpApplicationDataPath, "*.log"))
				{
					if (null == zipFile)
					{
						zipFile = new ZipFile();
					}

					zipFile.AddFile(logFile, "");
				}

				if (null != zipFile)
				{
					String tempFile = Path.Combine(Path.GetTempPath(),
						$"Mps.Client.Mfp_{DateTime.Now:s}.log.zip".Replace(":", "-"));
					zipFile.Save(tempFile);
					zipFile.Dispose();
					return tempFile;
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and null is returned, so a failure here does not stop the
				// agent's own logs from being sent.
				Logger.LogError("[LogTransfer.GetIntegratedMfpClientLogs] Exception:{0}", ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Up to maxCount zips are taken from each matching archive folder, so the total can exceed
		/// maxCount when there are several folders.
		/// </summary>
		public IEnumerable<String> GetMfpArchivedFiles(String mfpApplicationDataPath, Int32 maxCount = 9)
		{
			List<String> allLogZipFiles = new List<String>();
			foreach (String logArchiveFolder in Directory.GetDirectories(mfpApplicationDataPath, "*LogArchive"))
			{
				IEnumerable<String> latestZipFiles = FileLogger.GetLatestFiles(logArchiveFolder, "*.zip", maxCount);

				allLogZipFiles.AddRange(latestZipFiles);
			}
			return allLogZipFiles;
		}
		#endregion
	}
}
