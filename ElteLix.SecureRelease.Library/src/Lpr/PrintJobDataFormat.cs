/*
 * Chooses whether LPR job data is treated as formatted or raw.
 */
namespace ElteLix.SecureRelease.Library.Lpr
{
    public enum PrintJobDataFormat: int
    {
        Formatted = 0,
        Raw = 1
    }
}
