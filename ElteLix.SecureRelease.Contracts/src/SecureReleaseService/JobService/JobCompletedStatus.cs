/*
 * Final outcome of a queued print job, as returned by IPrintQueue.EndPrintJob.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public enum JobCompletedStatus
    {
        Aborted,
        Printed
    }
}
