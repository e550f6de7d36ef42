/*
 * Numeric failure codes for the print client; Unknown is zero, so an unset value reads as Unknown.
 */
namespace ElteLix.SecureRelease.Library.PrintClient
{
    public enum ErrorCode: int
    {
        Unknown = 0,
        NoAcknowledgementReceived = 1,
        NegativeAcknowledgementReceived = 2,
        CannotConnectToServer = 3,
        NoConnectionDetails = 4,
        MustBeRootToRemoveJobsByName = 5,
        AllRfc1179SourcePortsInUse = 6,
        EmptyQueueName = 7
    }
}
