/*
 * Attaches a continuation that logs every inner exception of a faulted task with the given
 * message, and returns the same task so calls can be chained; tasks that succeed or are cancelled
 * log nothing.
 */
using System.Threading.Tasks;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class TaskExtensions
    {
        public static Task LogExceptions(this Task task, string messageFormat, params object[] args)
        {
            task.ContinueWith(
                t =>
                    // ReSharper disable once ReturnValueOfPureMethodIsNotUsed
                    t.Exception.Flatten().InnerExceptions.ForEach(
                        ex => Logger.LogError(ex, messageFormat, args)), TaskContinuationOptions.OnlyOnFaulted);
            return task; // fluent-style
        }
    }
}
