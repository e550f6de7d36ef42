/*
 * Immutable event arguments for a job's release outcome; the constructor sets each property once,
 * and the private setters keep handlers from changing them.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;

    public class PrintJobReleaseStatusEventArgs : EventArgs
    {
        public PrintJobReleaseStatusEventArgs(Guid jobId, bool operationSucceeded, string errorMessage)
        {
            JobIdentifier = jobId;
            OperationSucceeded = operationSucceeded;
            // A null message becomes an empty string, so handlers never see a null ErrorMessage.
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public string ErrorMessage { get; private set; }

        public Guid JobIdentifier { get; private set; }

        public bool OperationSucceeded { get; private set; }
    }
}
