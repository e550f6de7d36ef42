/*
 * Flag values for printer status, which combine bitwise to describe one printer's state.
 */
using System;

namespace ElteLix.Library
{
    /// <summary> The spooler's PRINTER_STATUS flags (PRINTER_INFO_2.Status, SetPrinter PRINTER_CONTROL_SET_STATUS). </summary>
    [Flags]
    public enum PrinterStatus : uint
    {
        /// <summary>
        /// Ready is zero and sets no bit, so HasFlag(Ready) is true for every value; test for it
        /// with equality to zero.
        /// </summary>
        Ready = 0x00000000,
        Paused = 0x00000001,
        Error = 0x00000002,
        PendingDeletion = 0x00000004,
        PaperJam = 0x00000008,
        PaperOut = 0x00000010,
        ManualFeed = 0x00000020,
        PaperProblem = 0x00000040,
        Offline = 0x00000080,
        IOActive = 0x00000100,
        Busy = 0x00000200,
        Printing = 0x00000400,
        OutputBinFull = 0x00000800,
        NotAvailable = 0x00001000,
        Waiting = 0x00002000,
        Processing = 0x00004000,
        Initializing = 0x00008000,
        WarmingUp = 0x00010000,
        TonerLow = 0x00020000,
        NoToner = 0x00040000,
        PagePunt = 0x00080000,
        UserIntervention = 0x00100000,
        OutOfMemory = 0x00200000,
        DoorOpen = 0x00400000,
        ServerUnknown = 0x00800000,
        PowerSave = 0x01000000
    }
}
