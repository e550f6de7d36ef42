namespace ElteLix.AssetManagement.Library
{
    /// <summary>
    /// The events an operation raises from start to end.
    /// </summary>
    public interface IOperationEvents : IOperationStartedEvent, IOperationErrorEvent, IOperationCompletedEvent, IOperationProgressEvent, IOperationCancelledEvent
    {
    }
}
