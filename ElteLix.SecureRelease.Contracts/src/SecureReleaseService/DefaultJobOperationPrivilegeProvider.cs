namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    /// <summary>
    /// Provides an interface for determining whether a given <see cref="JobOperation"/> over
    /// a given <see cref="JobInformation"/> is <see cref="JobOperationAllowed"/>. We provide 
    /// a default implementation for this class that uses <see cref="JobStates"/> to determine
    /// if the job is in the correct state. Allowing it to be selectively replaced using the
    /// Feature based modulazation.
    /// </summary>
    public class DefaultJobOperationPrivilegeProvider : IJobOperationAllowed
    {
        /// <summary>
        /// Explicit implementation, so this is callable only through IJobOperationAllowed.
        /// </summary>
        JobOperationAllowed IJobOperationAllowed.IsOperationAllowed(JobInformation jobInformation, JobOperation jobOperation)
        {
            switch (jobOperation)
            {
                // Only Release is gated. It needs the Converted flag, and other flags are ignored,
                // so Converted plus any other state still passes.
                case JobOperation.Release:
                    if ((jobInformation.State & JobStates.Converted) != JobStates.Converted)
                    {
                        return JobOperationAllowed.Deny;
                    }
                    break;
            }
            // All other operations are always allowed.
            return JobOperationAllowed.Allow;
        }
    }
}
