/*
 * Flag set of printer error conditions, one bit each across sixteen bits, from LowPaper at 0x8000
 * down to NotAssigned at 0x0001.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    /// <summary>
    /// Bits combine: LowPaper with DoorOpen is 0x8000 | 0x0800 = 0x8800, and HasFlag tests each
    /// condition on its own.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "smi standard")]
    public enum PrinterDetectedErrorState
    {
        /// <summary>
        /// Ok has no bits set, so HasFlag(Ok) is true for every value; test for Ok with equality
        /// instead.
        /// </summary>
        Ok                  = 0,

        LowPaper            = 0x8000,
        NoPaper             = 0x4000,
        LowToner            = 0x2000,
        NoToner             = 0x1000,
        DoorOpen            = 0x0800,
        Jammed              = 0x0400,
        Offline             = 0x0200,
        ServiceRequested    = 0x0100,
        InputTrayMissing    = 0x0080,
        OutputTrayMissing   = 0x0040,
        MarkerSupplyMissing = 0x0020,
        OutputNearFull      = 0x0010,
        OutputFull          = 0x0008,
        InputTrayEmpty      = 0x0004,
        OverduePreventMaint = 0x0002,
        NotAssigned         = 0x0001
    }
}
}
