/*
 * Contract for running a task action with an untyped configuration and a cancellation token
 * source.
 */
using System.Threading;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    public interface ITaskActionExecutionHandler
    {
        void Execute(object configuration, CancellationTokenSource cancellationTokenSource);
    }
}
