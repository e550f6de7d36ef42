// Stand-in for ParallelExtensionsExtras (not served on NuGet): TaskFactory.StartNewDelayed.
namespace System.Threading.Tasks
{
    public static class TaskFactoryExtensions
    {
        /// <summary>
        /// Runs the action on the factory's scheduler once the delay has passed; the task is
        /// cancelled, and the action never runs, when the token is cancelled first.
        /// </summary>
        public static Task StartNewDelayed(this TaskFactory factory, int millisecondsDelay, Action action, CancellationToken cancellationToken)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            if (millisecondsDelay < 0) throw new ArgumentOutOfRangeException(nameof(millisecondsDelay));
            if (action == null) throw new ArgumentNullException(nameof(action));

            return Task.Delay(millisecondsDelay, cancellationToken).ContinueWith(
                _ => action(),
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                factory.Scheduler ?? TaskScheduler.Default);
        }
    }
}
