using System;

namespace ElteLix.Library.NTrace
{
    /// <summary>
    /// Backed by byte to fit the one-byte ClassLevel field of the header.
    /// </summary>
    public enum EtwTraceLevel:byte
    {
        /// <summary>
        /// Zero acts as a wildcard, not a lowest severity, so comparing levels numerically needs a
        /// special case for All.
        /// </summary>
        All         = 0x00, // Domain value that ensures trace for all levels.
        Fatal       = 0x01, // Unrecoverable error.
        Error       = 0x02, // Error that interrupts normal operation.
        Warning     = 0x03, // Error that does not stop normal operation.
        Information = 0x04, // Infomation which we are asked to consume.
        Verbose     = 0x05, // Additional information for informational messages.
        Noise       = 0x06 // Additional information for debugging.
    };

    /// <summary>
    /// Bits are combined to enable several areas at once; None, zero, turns all areas off.
    /// </summary>
    [Flags]
    public enum EtwTraceFlag
    {
        None = 0x0000, // no trace
        Component = 0x0001, // component variable.
        Protocol = 0x0002,  // protocol variable.
        Connection = 0x0004,    // connection varible.
        Security = 0x0008,  // security varible.
        Diagnostic = 0x0010,    // diagnostic varible.
        Authentication = 0x0020,    // authentict variable.
        Parsing = 0x0040,   // parsing variable.
        Network = 0x0080,   // network varible.
        StackTrace = 0x0100,    // stack trace varible.
        Initialization = 0x0200 // initialization varible.
    }
}
