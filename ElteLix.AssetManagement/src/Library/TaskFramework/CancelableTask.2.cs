/*
 * Carries the state of one task run: its task, status, instance identifier and cancellation
 * source, plus a GUID and UTC creation time fixed at construction.
 */
using System;
using System.Threading;
using ExecuteThread = System.Threading.Tasks.Task;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    internal class CancelableTask
    {
        public object InstanceIdentifier;
        public System.Threading.Tasks.TaskStatus Status;
        public Task Task;
        public CancellationTokenSource Cancellation;
        public bool CannotStartTask;

        public CancelableTask()
        {
            // The private setters mean the ID and creation time never change once assigned here.
            this.UniqueID = Guid.NewGuid();
            this.CreatedUTCTime = DateTime.UtcNow;
        }

        public Guid UniqueID { get; private set; }
        public DateTime CreatedUTCTime { get; private set; }
    }
}
