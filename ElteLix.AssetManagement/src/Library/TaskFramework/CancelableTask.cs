/*
 * Holds the state of one run of a scheduled task: its identity, creation time, status, task object
 * and the CancellationTokenSource that cancels it. TaskSchedules reads these records from
 * executioner events and from the results of starting and stopping runs.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// CancelableTask status
    /// </summary>
    internal class CancelableTask
    {
        /// <summary>
        /// Each record gets a fresh GUID and the UTC time of construction, and TaskSchedules copies
        /// both into the execution-history record it builds for the run.
        /// </summary>
        public CancelableTask()
        {
            this.UniqueID = Guid.NewGuid();
            this.CreatedUTCTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Unique ID for this CancelableTask record
        /// </summary>
        public Guid UniqueID { get; private set; }

        /// <summary>
        /// The UTC time when this record was first created
        /// </summary>
        public DateTime CreatedUTCTime { get; private set; }

        /// <summary>
        /// Unique instance identifier for this running task.
        /// </summary>
        public object InstanceIdentifier;

        /// <summary>
        /// Current status for this instance of the task.
        /// </summary>
        public TaskStatus Status;

        /// <summary>
        /// Attached task implementation object.
        /// </summary>
        public Task Task;

        /// <summary>
        /// Mechanism to cancel this task.
        /// </summary>
        public CancellationTokenSource Cancellation;

        /// <summary>
        /// If true this task was canceled by the task framework before it can start an instance of the task.
        /// This is set by the task framework when it cannot create an instance because too many are already running.
        /// </summary>
        public bool CannotStartTask;
    }
}
