/*
 * Task handler that asks the offline device processor to resend its devices, passing the source's
 * token or CancellationToken.None when no source is given; the configuration argument is not used.
 */
using ElteLix.AssetManagement.Library.TaskFramework;
using System;
using System.Threading;

namespace ElteLix.ManagedPrintServices.Client.Agent
{
    internal sealed class OfflinePosting : ITaskActionExecutionHandler
    {
        public const string TaskName = "OfflinePosting";
        private readonly IOfflineDeviceProcessor offlineDeviceProcessor;

        public OfflinePosting(OfflineDeviceProcessor processor)
        {
            this.offlineDeviceProcessor = processor ?? throw new ArgumentNullException(nameof(processor));
        }

        public void Execute(object configuration, CancellationTokenSource cancellationTokenSource)
        {
            offlineDeviceProcessor.ResendDevices(cancellationTokenSource?.Token ?? CancellationToken.None);
        }
    }
}
