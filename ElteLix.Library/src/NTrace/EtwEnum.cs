/*
 * Error codes for the event-tracing calls, and the two flag bits stored in the Flags field of
 * EventTraceHeader.
 */
using System;

namespace ElteLix.Library.NTrace
{
    public enum TraceEventErrorCode:int
    {
        Success           = 0x00,
        InvalidFlagNumber = 0xBA,
        InvalidHandle     = 0x06,
        NotEnoughMemory   = 0x08,
        OutOfMemory       = 0x0E,
        InvalidParamter   = 0x57,
        MoreData          = 0xEA
    };

    [Flags]
    internal enum TraceHeaderFlags:int
    {
        UseGuid      = 0x00020000,
        DataAttached = 0x00100000
    };
}
