using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent
{
	/// <summary>
	/// Keeps one data file per task action under the offline data path and resends those files
	/// through the poster registered for that action.
	/// </summary>
	internal class OfflineDeviceProcessor : IOfflineDeviceProcessor
	{
		readonly string fileExtension = ".dat";
		readonly string[] taskActions = new string[] { "Discovery", "Status", "Supplies", "Usage" };

		readonly object lockObj = new object();
		readonly Dictionary<string, DeviceBatchPoster> batchPosters = new Dictionary<string, DeviceBatchPoster>();

		public void AddDevicesForResend(IList<Device> devices, string taskAction)
		{
			// Reject unknown task actions since we don't know where to send the devices
			if (taskActions.All(ta => string.CompareOrdinal(ta, taskAction) != 0))
				throw new InvalidOperationException("Unrecognized taskAction");

			string offlineDataPath = AgentConfiguration.Instance.Product.OfflineDataPath;
			string offlineDataFile = Path.Combine(offlineDataPath, taskAction + this.fileExtension);

			Utility.EnsureFolderCreated(offlineDataPath);

			// lock usage to ensure only one thread is updating the data file at a time
			lock (lockObj)
			{
				// Several callers may append to the same file, so writes are serialized. The same
				// lock guards the move in ResendDevices.
				Utility.DumpDevices(devices, offlineDataFile, true, false);
			}
		}

		public void RegisterBatchPoster(string taskAction, DeviceBatchPoster batchPoster)
		{
			// A later registration for the same action replaces the earlier one. Resend throws
			// KeyNotFoundException when no poster is registered for an action that has a file, and
			// that is logged as a failure.
			this.batchPosters[taskAction] = batchPoster;
		}

		public void ResendDevices(CancellationToken cancellationToken)
		{
			string offlineDataPath = AgentConfiguration.Instance.Product.OfflineDataPath;

			// Cycle through all known task actions and look for their respective offline data file
			// If one is found, try to send it to the server. Only anticipate a few hundred devices
			// per file so just read it all into memory and post it all at once
			foreach (var taskAction in taskActions)
			{
				// Stop if cancellation is requested
				if (cancellationToken.IsCancellationRequested)
				{
					Logger.LogVerbose("[OfflineDeviceProcessor] (ResendDevices) Cancellation requested. Stopping resend of offline data.");
					return;
				}

				string offlineDataFile = Path.Combine(offlineDataPath, taskAction + this.fileExtension);

				// NOTE: We could have made the move and snapshot operation atomic by using a shared 
				// name resource mutex. However, since creating the mutex requires elevated privilege, we simply 
				// lock the moving of the data file.
				List<Device> devices = null;
				string snapshotFile;
				try
				{
					snapshotFile = null;
					lock (lockObj)
					{
						if (File.Exists(offlineDataFile))
						{
							// Preemptively move the original off-line data file to a temporary snapshot file, so that
							// new additions to the file will not be read here for resend.
							// Also, the new additions will not be deleted in error because it uses a new file.
							snapshotFile = Path.Combine(offlineDataPath, System.Guid.NewGuid().ToString());
							// After the move, calls to AddDevicesForResend create a new file.
							// Devices added during the resend are therefore neither read twice nor
							// deleted with the snapshot.
							File.Move(offlineDataFile, snapshotFile);
						}
					}
					// Read and delete the snapshot file outside the lock, so that other threads can continue to
					// add to the no longer existing off-line data file.
					if (!string.IsNullOrEmpty(snapshotFile))
					{
						devices = Utility.GetDevicesFromFile(snapshotFile, true);
						// The snapshot is deleted before posting, so devices that fail with an
						// exception during posting are not kept on disk. Only devices returned for
						// retry are written back.
						Utility.DeleteFile(snapshotFile);
					}
				}
				catch (Exception exception)
				{
					Logger.LogError(exception, "[OfflineDeviceProcessor] (ResendDevices) Failed to snapshot offline file '{0}' for resend.", offlineDataFile);
				}

				if (devices != null && devices.Count > 0)
				{
					try
					{
						Logger.Log("[OfflineDeviceProcessor] (ResendDevices) Start sending offline data ({0} devices from '{1}')...", devices.Count, taskAction);

						var devicesToRetry = this.batchPosters[taskAction].PostDevices(devices);

						if (devicesToRetry == null || devicesToRetry.Count == 0)
						{
							Logger.Log("[OfflineDeviceProcessor] (ResendDevices) Successfully sent '{0}' offline data", taskAction);
						}
						else
						{
							// Some devices did not get processed due to error conditions and need to be retried
							Logger.LogVerbose("[OfflineDeviceProcessor] (ResendDevices) Not all '{0}' offline data sent to the server. {1} devices need retry", taskAction, devicesToRetry.Count);

							// lock usage to ensure only one thread is updating the data file at a time
							lock (lockObj)
							{
								// Retry devices are written back only when no newer file has
								// appeared, so newer data for an action takes precedence over
								// older retries. The nested lock is reentrant, because the same
								// thread holds it again inside AddDevicesForResend.
								if (!File.Exists(offlineDataFile))
								{
									Logger.LogVerbose("[OfflineDeviceProcessor] (ResendDevices) Adding '{0}' offline data for resend...", taskAction);
									AddDevicesForResend(devicesToRetry, taskAction);
								}
								else
								{
									Logger.LogVerbose("[OfflineDeviceProcessor] (ResendDevices) Skip adding offline data because newer {0} data is found", taskAction);
								}
							}
						}
					}
					catch (Exception exception)
					{
						Logger.LogError("[OfflineDeviceProcessor] (ResendDevices) Failed to process '{0}' offline  data. {1}", taskAction, exception.Message);
					}
				}
			}
		}
	}
}
