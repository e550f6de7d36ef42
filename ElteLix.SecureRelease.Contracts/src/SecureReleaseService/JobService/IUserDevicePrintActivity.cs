/*
 * Print record for one owner on one device; its last print time and usage count are nullable and
 * settable.
 */
using System;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IUserDevicePrintActivity
    {
        IDevice Device { get; }
        DateTime? LastPrintTime { get; set; }
        string Owner { get; }
        int? UsageCount { get; set; }
    }
}
