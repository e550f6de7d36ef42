/*
 * Contract for writing print jobs and their attachments to storage. Storing from a source uses a
 * pair of calls: an Initialize method returns a Stream, and a Finalize method takes a Stream, the
 * source and a Success or Failure result, then returns a JobInformation. Two single-call members
 * store from a supplied stream.
 */
using System.IO;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobStorer
    {
        JobInformation FinalizeStorePrintJob(JobInformation jobInformation, StoreJobSource source, StoreJobResult result, Stream stream);

        Stream InitializeStorePrintJob(JobInformation jobInformation, StoreJobSource source);

        Stream InitializeStorePrintJobAttachment(JobInformation jobInformation, StoreJobSource source);

        JobInformation FinalizeStorePrintJobAttachment(JobInformation jobInformation, StoreJobSource source, StoreJobResult result, Stream stream);

        JobInformation StorePrintJobAfterTransfer(JobInformation jobInformation, Stream jobData);

        JobInformation StoreReplacementPrintJobContents(JobInformation jobInformation, Stream jobData);

        IJobFileStore JobFileStore { get; }
    }
}
