namespace ElteLix.AssetManagement.Library.TaskFramework
{
    public enum TaskOperation { None = 0, Start, Stop, Status }
    /// <summary>
    /// OperationStarted is 0 and so is the default status.
    /// </summary>
    public enum TaskExecuteOperationStatus { OperationStarted = 0, OperationCancelled, OperationCompleted, OperationError, OperationErrorInstanceAlreadyRunning,
        // Names used by the history (a started run) and by the agent monitor.
        OperationSucceeded = OperationStarted, TaskStarted = OperationStarted, TaskCancelled = OperationCancelled, TaskCompleted = OperationCompleted, TaskError = OperationError, TaskErrorInstanceAlreadyRunning = OperationErrorInstanceAlreadyRunning }
}
