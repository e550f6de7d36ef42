/*
 * The members take implicit values 0 to 4, and the default value is Succeeded.
 */
namespace ElteLix.PrintAgent
{
    public enum PostStatus
    {
        Succeeded,
        RejectedByServer,
        Unauthorized,
        AccessDenied,
        OperationFailed
    }
}
