namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Error Code
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Unknown Fault.
        /// </summary>
        Unknown,
        
        /// <summary>
        /// Server Uncontactable fault.
        /// </summary>
        ServerUncontactable,

        /// <summary>
        /// Operation can't be completed
        /// </summary>
        OperationFailed,

        /// <summary>
        /// Job object concurrency violation.
        /// </summary>
        JobConcurrencyViolation
    }
}
