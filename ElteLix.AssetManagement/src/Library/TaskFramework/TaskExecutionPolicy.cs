namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// SingleInstance is 0 and so is the default policy.
    /// </summary>
    public enum TaskExecutionPolicy { SingleInstance = 0, MultipleInstances, RunOnce,
        // Names used by the agent service.
        SingleRunIfOverrun = SingleInstance, AlwaysQueueOverrun = MultipleInstances }
}
