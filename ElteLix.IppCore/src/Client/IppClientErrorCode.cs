namespace ElteLix.IppCore.Client
{
    public enum IppClientErrorCode
    {
        /// <summary>
        /// Unknown is zero and therefore the default for an unassigned code.
        /// </summary>
        Unknown,
        CommunicationError,   // If user passed no connectivity, or was unreachable, or ... 
        PrinterCheckFailed,   // Printer status was 'stopped'
        ServerIppsNotSupported, // We failed to communicate securely when required by printer
        ServerStopped,  // Server was stopped, not busy and unable to process a request
        ServerBusy,     // Server said it was busy and to try again
        DocumentFormatNotSupported,
        ValidateJobFailed,
        PrintJobFailed,
        /// <summary>
        /// Appending new codes at the end keeps existing numeric values stable.
        /// </summary>
        TimedOutWaitForJobCompletion
    };
}
