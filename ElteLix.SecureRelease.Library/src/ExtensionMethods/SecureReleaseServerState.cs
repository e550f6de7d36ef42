/*
 * Value pair of an HTTP port and a status; defaults are port 0 and Online.
 */
namespace ElteLix.SecureRelease.Library.ExtensionMethods
{
    public struct SecureReleaseServerState
    {
        public int HttpPort;
        public SecureReleaseStatus Status;
    }
}
