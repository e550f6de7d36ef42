namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;

    /// <summary>
    /// Identifies which part of the system raised a traced event.
    /// </summary>
    public enum EventComponent
    {
        JobService,
        SecurePort,
        SecureReleaseService
    };

    /// <summary>
    /// An operation is traced once as it starts, then again as it either fails or completes.
    /// </summary>
    public enum EventPhase
    {
        Initiating,
        Failed,
        Completed
    };

    public enum JobLifetimeAction
    {
        Delete,
        Hold,
        Relist
    }

    public enum JobOperationAllowed
    {
        Allow,
        Deny
    }

    /// <summary>
    /// Numbering starts at 1, so a default of zero matches neither mode.
    /// </summary>
    public enum LastOddPageMode
    {
        TreatedAsSimplex = 1,
        TreatAsDuplex    = 2
    };

    /// <summary>
    /// Bit flags, so modes can be combined, for example PageBased | PreserveDocumentLayout gives 5.
    /// </summary>
    [Flags]
    public enum PageCountAnalysisMode
    {
        PageBased               = 1,
        SheetBased              = 2,
        PreserveDocumentLayout  = 4
    }

    /// <summary>
    /// Explicit values, since stored settings may hold these numbers.
    /// </summary>
    public enum PageCountSource
    {
        UseHeuristics       = 0,
        UsePageCountAlways  = 1,
        UseWindowsAlways    = 2
    }

    /// <summary>
    /// This enum determines what kind of database access is allowed.
    /// </summary>
    public enum SecureReleaseDatabaseAccessMode
    {
        /// <summary>
        /// This mode indicates that we allow the backing database to reside on the disk.
        /// </summary>
        Disk,
        /// <summary>
        /// This mode indicate that we should use an in-memory database instead!
        /// </summary>
        Memory
    }
}
