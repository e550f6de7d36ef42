/*
 * Online is zero, so an unset Status field reads as Online.
 */
namespace ElteLix.SecureRelease.Library
{
    public enum SecureReleaseStatus : int
    {
        Online = 0,
        Offline = 1,
    }
}
