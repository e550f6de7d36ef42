/*
 * Print queue contract using the Begin/End async pattern: BeginPrintJob takes a PDL file path, and
 * EndPrintJob returns Aborted or Printed. Start and finish callbacks are write-only properties.
 */
using System;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IPrintQueue
    {
        IAsyncResult BeginPrintJob(JobInformation jobInformation, DeviceInformation deviceInformation, string pdlFilePath, AsyncCallback callback, object state);
        JobCompletedStatus EndPrintJob(IAsyncResult asyncResult);
        Action<Guid> OnJobFinished { set; }
        Action<Guid> OnJobStart { set; }
        bool IsJobPrinting(Guid jobIdentifier);
        void CancelWaitingForJob(Guid jobIdentifier, DeviceInformation deviceInformation);
    }
}
