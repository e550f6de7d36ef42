/*
 * Two-value option, short or long format, for requesting LPR queue state.
 */
namespace ElteLix.SecureRelease.Library.Lpr
{
    public enum GetQueueStateOption: int
    {
        ShortFormat = 0,
        LongFormat = 1
    }
}
